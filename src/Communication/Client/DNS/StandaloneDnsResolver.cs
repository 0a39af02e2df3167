/*
 * Resolves synchronously without going through the event machine's network path. Transact answers
 * from the shared cache when caching is enabled and a single-question match exists. Otherwise
 * TransactRemote sends the request over UDP, switches to TCP when the reply is marked truncated,
 * and stores the result in the cache. The server is ServerAddress, or else the first address the
 * platform reports, and port 0 selects DnsManager.DefaultPort. Each transport call opens and
 * closes its own socket.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

using Communication.Client.DNS.Exceptions;
using Communication.Interfaces;
using Communication.Interfaces.DNS;
using Communication.Interfaces.DNS.Query;
using Communication.Interfaces.DNS.Serialization;
using Communication.Diagnostics;
using Common;
using Communication.Client.DNS.Implementation.Resolver;

namespace Communication.Client.DNS;

/// <summary>
/// A standalone DNS resolver. Provided to simplify replacement of the platform network stack.
/// </summary>
[IncludeType(typeof(DnsResolverExtensions))]
public class StandaloneDnsResolver : DnsResolver0Z, IDnsResolver, IDnsResolverIO, IDnsResolverSettings
{
    /// <summary>
    /// Loop control for TransactRemote: the loop repeats until a reply that is not truncated has
    /// been accepted.
    /// </summary>
    enum RState
    {
        initial,
        completed
    }

    private readonly Lazy<IPEndPoint> _serverendpoint;

    public StandaloneDnsResolver()
    {
        _serverendpoint = new Lazy<IPEndPoint>(ValidateServerEndPoint);
        // Caching is on by default, so repeated identical single-question queries are answered
        // locally.
        EnableCache     = true;
    }

    /// <summary>
    /// Control whether this resolver uses a cache for local resolution.
    /// </summary>
    public bool EnableCache { get; set; }

    /// <summary>
    /// The DNS service address. If undefined will acquire from the system.
    /// </summary>
    public IPAddress? ServerAddress { get; set; }

    public int ServerPort { get; set; }

    public override string ToString() => GetType().Name + "(" + (ServerAddress?.ToString() ?? "default") + ")";

    /// <summary>
    /// Recomputed on every access, so changes to ServerAddress or ServerPort apply to the next
    /// request, and platform discovery runs again whenever no address is set.
    /// </summary>
    protected override IPEndPoint? ServerEndPoint => ValidateServerEndPoint();

    /// <summary>
    /// Synchronously executes the query.
    /// </summary>
    public override DnsResponse Transact(DnsRequest request)
    {
        // Short-circuit order: with caching off, the cache is never consulted. On a hit, response
        // is already filled and nothing goes over the network.
        if (!EnableCache || !TryStatisfyFromCache(request, out var response))
        {
            response = TransactRemote(request);
            // Caches either the answers or, when there are none, a not-found marker for the first
            // question.
            AddToCache(response);
        }

        return response;
    }

    private IPEndPoint? ValidateServerEndPoint()
    {
        var address = ServerAddress ?? GetDefaultServerAddress();

        if (address == null)
        {
            throw new ArgumentException("E2614-18: DNS server address is not available.");
        }

        // A port of 0 means unset. For example, ServerPort 0 gives DnsManager.DefaultPort, and
        // ServerPort 5353 is used as given.
        int port = (ServerPort == 0) ? DnsManager.DefaultPort : ServerPort;

        return new IPEndPoint(address, port);
    }

    private DnsResponse TransactRemote(DnsRequest request)
    {
        DnsResponse?
            result = null;
        DnsMessage?
            response;
        
        byte[]
            responseBytes,
            requestBytes;

        IPEndPoint?
            server = null;
        
        var
            useTcp = false;

        // The ID is fixed before the loop, so the UDP attempt and any TCP follow-up carry the same
        // ID that the header check expects.
        EnsureTransactionID(request);

        var
            state = RState.initial;

        while (state != RState.completed)
        {
            requestBytes  = new DnsSerializer().SerializeMessage(request);
            responseBytes = useTcp 
                            ? TransactTCP(requestBytes, out server) 
                            : TransactUDP(requestBytes, out server);

            // Compares the first two bytes, the transaction ID, of the request and the reply, as
            // the network layer does.
            if (responseBytes == null ||
                responseBytes.Length < 2 ||
                responseBytes[0] != requestBytes[0] ||
                responseBytes[1] != requestBytes[1])
            {
                throw new ArgumentException("E2614-20: DNS response transaction ID does not match request, received from [" + server + "].");
            }
                
            response = new DnsSerializer().DeserializeMessage(responseBytes);

            if (response is DnsResponse actualresponse)
            {
                // A truncated UDP reply leads to a second pass over TCP. The loop exits only on a
                // reply that is not truncated.
                if (actualresponse.IsTruncated)
                {
                    useTcp = true;
                }
                else
                {
                    result = actualresponse;
                    state  = RState.completed;
                }
            }
            else
            {
                throw new ArgumentException("E2614-17: DNS response expected, received [" + response + "].");
            }

            if (Verbose)
            {
                Log.CreateDebug()
                    .WithHeader("M2614-19: DNS <---> client to " + server + " code {0} state [{1}]:", actualresponse.Code, state)
                    .WithData(HexDump.Convert(requestBytes))
                    .WithData(DnsMessageFormatter.ToDebugString(response))
                    .WithData(HexDump.Convert(responseBytes))
                    .Submit();
            }
        }
        
        // Non-null here, because the loop can only exit after result has been assigned.
        return result!;
    }

    private void EnsureTransactionID(DnsRequest request)
    {
        if (request.TransactionID == 0)
        {
            // The upper bound is exclusive, so the ID falls in 1..65535; it is never 0, which is
            // what marks an unset ID.
            request.TransactionID = (ushort)RandomNumberGenerator.GetInt32(1, 0x10000);
        }
    }
    
    private byte[]? TransactUDP(
        byte[] request,
        out IPEndPoint? server)
    {
        var client = new UdpClient();
        
        byte[] responseBytes = null!;
        IPEndPoint? remote = null;

        server = ServerEndPoint;
            
        try
        {
            client.Connect(server);
            // A reply missing after 7000 ms makes Receive throw, and the exception is wrapped
            // below.
            client.Client.ReceiveTimeout = 7000;

            client.Send(request, request.Length);

            responseBytes = client.Receive(ref remote);
        }
        catch (Exception e)
        {
            // Every UDP failure, whether in connecting, sending, timing out or receiving, surfaces
            // as a DnsNameResolutionException that carries the server endpoint.
            throw new DnsNameResolutionException("E2612-15: DNS resolver " + (server == null ? "(default)" : "[" + server + "]") + " communication error.", e);
        }
        finally
        {
            client.Close();
        }

        return responseBytes;
    }

    /// <summary>
    /// Builds the two-byte big-endian length prefix that DNS uses over TCP. For example, 300 gives
    /// 0x01 0x2C.
    /// </summary>
    private byte[] EncodeLength(
        int length)
    {
        return new byte[] {
            (byte)(length >> 0x08),
            (byte)(length >> 0x00)
        };
    }

    private int DecodeLength(
        NetworkStream ios)
    {
        byte b0 = (byte)ios.ReadByte();
        byte b1 = (byte)ios.ReadByte();

        // Rebuilds the prefix: bytes 0x01 and 0x2C give (1 << 8) | 44 = 300.
        return (b0 << 0x08) | (b1);
    }

    private byte[]? TransactTCP(
        byte[] request,
        out IPEndPoint? server)
    {
        var client = new TcpClient();
        
        byte[] responseBytes = null!;

        server = ServerEndPoint;

        try
        {
            client.Connect(server);
            // TCP waits only 3000 ms per read, shorter than the UDP wait.
            client.Client.ReceiveTimeout = 3000;
            
            using (var io = client.GetStream())
            {
                io.Write(EncodeLength(request.Length));
                io.Write(request);

                var
                    length = DecodeLength(io);

                responseBytes = new byte[length];

                // ReadExactly throws if the stream ends before length bytes arrive, and that
                // exception is wrapped like any other TCP failure.
                io.ReadExactly(responseBytes, 0, length);
            }
        }
        catch (Exception e)
        {
            throw new DnsNameResolutionException(
                "E2612-75: DNS resolver TCP " +
                (server == null 
                    ? "(default)" 
                    : "[" + server + "]") +
                " communication error.", e);
        }
        finally
        {
            client.Close();
        }

        return responseBytes;
    }

    private IPAddress? GetDefaultServerAddress()
    {
        // Returns null when discovery finds nothing, and ValidateServerEndPoint turns that into an
        // ArgumentException.
        return DnsPlatformConfiguration.DiscoverDnsServerAddresses().FirstOrDefault();
    }
    
    private DnsRequest CreateRequest()
    {
        // The range 1..65535 keeps the new request's ID clear of 0, the value that
        // EnsureTransactionID treats as unset.
        return new DnsRequest {
            TransactionID = (ushort)RandomNumberGenerator.GetInt32(1, 0x10000)
        };
    }
}
