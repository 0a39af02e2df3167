/*
 * Routes a decoded CUBE request to the matching CUBEFunctionDriver call according to its runtime
 * type. Put and Get are refused by the general switch and have their own entry points. Put awaits
 * the driver asynchronously, and Get wraps the driver's content in a GetResponse.
 */
using System;
using System.Threading.Tasks;

using DORLERIA;
using DORLERIA.Streams;
using Common;
using DRATAVEL.Data;
using DRATAVEL.Security;
using DRATAVEL.Network.Abstract;

using ServerFCC = DRATAVEL.Network.Abstract.IFunctionCallContext;

namespace DRATAVEL.Network
{
    public static class CUBERequestDispatcher
    {
        public static object Dispatch(ServerFCC FCC, object request)
        {
#           pragma warning disable CS0618 // Type or member is obsolete
            // Type patterns are tested in order. An unmatched type, including null, reaches the
            // discard arm and throws NotSupportedException. The obsolete-member warning is
            // silenced around the whole switch.
            return request switch {
                AttachRequest attach => CUBEFunctionDriver.Attach(FCC, attach),
                QueryRequest query => CUBEFunctionDriver.Query(FCC, query),
                ManifestRequest manifest => CUBEFunctionDriver.Manifest(FCC, manifest),
                PutRequest => throw new InvalidOperationException($"E5163-09: use [DispatchPut]."),
                GetRequest => throw new InvalidOperationException($"E5163-10: use [DispatchGet]."),
                HeadRequest head => CUBEFunctionDriver.Head(FCC, head),
                RetentionRequest retention => CUBEFunctionDriver.Retain(FCC, retention),
                StatusRequest status => CUBEFunctionDriver.Status(FCC, status),
                SubscribeRequest subscribe => CUBEFunctionDriver.Subscribe(FCC, subscribe),
                _ => throw new NotSupportedException($"E4551-10: CUBE request [{request}] was not supported."),
            };
#           pragma warning restore CS0618 // Type or member is obsolete
        }

        public static async Task<PutResponse> DispatchPut(ServerFCC FCC, PutRequest put)
        {
            return await CUBEFunctionDriver.Put(FCC, put);
        }

        public static GetResponse DispatchGet(ServerFCC FCC, GetRequest get)
        {
            // The driver result becomes the response Content, and no other response field is set
            // here.
            return new GetResponse() { Content = CUBEFunctionDriver.Get(FCC, get) };
        }
    } //CUBERequestDispatcher
}
