/*
 * Deserializes a publisher request, passes it to the dispatcher's publisher service, and
 * serializes the response that comes back. A failure in decoding, service lookup or acceptance
 * does not propagate: it becomes a response with disposition "error" and a summary message, and it
 * is logged as a warning.
 */
using System;
using System.Threading.Tasks;

using Common;
using Common.Xml;

using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Converters;
using DRATAVEL.Diagnostics;
using DRATAVEL.Security;
using DRATAVEL.Publisher;

using Serialization.S4450;

namespace DRATAVEL.Network.Services
  {
  internal static class CUBEPublisherFunction
    {
    public static async Task<byte[]> AcceptPublisherRequest(IFunctionCallContext fcc, byte[] content)
      {
      var sr = DRATAVELFactory.GetSerializer();
      
      PublisherRequest pr;
      PublisherResponse response;

      try
        {
        pr = sr.DeserializeFromBuffer<PublisherRequest>(content);
        response = await GetPublisherService(fcc).Accept(fcc, pr);
        }
      catch (Exception xe)
        {
        xe = xe.PruneToSignificant();
        response = new PublisherResponse
          {
          Disposition  = "error",
          ErrorMessage = xe.ToSummaryString()
          };
        Log
          .Create(LogSeverity.warning)
          .WithHeader($"E4981-16: CUBE publisher accept error: {xe.Message}")
          .WithExceptionData(xe)
          .Submit();
        }

      return sr.SerializeToArray(response);
      }

    static ICUBE4981PublisherService GetPublisherService(IFunctionCallContext fcc)
      {
      // A missing publisher service throws here, inside the caller's try block, so the caller gets
      // an error response rather than an exception.
      return fcc.Dispatcher.Publisher ?? throw new NotSupportedException("E4981-17: CUBE publisher service was not supported.");
      }
    }
  }
