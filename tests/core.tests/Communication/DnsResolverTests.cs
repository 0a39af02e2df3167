/*
 * Tests DNS clients against LoopbackDnsResponder, a UDP server on a free loopback port that builds
 * replies by hand from tables of A and SRV records. Each reply echoes the query id and question
 * and sets the answer count from what matched. A name in neither table gets response code 3. The
 * standalone resolver is reached through the object factory, and the default resolver is set up by
 * its properties. The tests check answers, negative caching, that a cached empty A reply does not
 * answer an SRV query, and that an SOA record survives DnsSerializer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Communication.Client.DNS;
using Communication.Interfaces;
using Communication.Interfaces.DNS;
using Communication.Interfaces.DNS.Records;
using Communication.Interfaces.DNS.Serialization;
using Xunit;

namespace core.tests.Communication;

/// <summary>
/// A DNS server on 127.0.0.1 that answers one question per datagram from a fixed table of names:
/// A records (type 1) and SRV records (type 33); any other name gets NXDOMAIN.
/// </summary>
internal sealed class LoopbackDnsResponder : System.IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, which EndPoint then reports.
    /// </summary>
    private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly Dictionary<string, byte[]> _a = new Dictionary<string, byte[]>();
    /// <summary>
    /// Keyed by the full SRV owner name, for example _cube._https.repo.test.
    /// </summary>
    private readonly Dictionary<string, (ushort Priority, ushort Weight, ushort Port, string Target)> _srv = new();

    public IPEndPoint EndPoint => (IPEndPoint)_udp.Client.LocalEndPoint;

    public LoopbackDnsResponder AddA(string name, IPAddress address) { _a[name] = address.GetAddressBytes(); return this; }

    public LoopbackDnsResponder AddSrv(string name, ushort priority, ushort weight, ushort port, string target) { _srv[name] = (priority, weight, port, target); return this; }

    /// <summary>
    /// The receive loop runs on the thread pool until Dispose closes the socket. Closing ends the
    /// loop through ObjectDisposedException or SocketException. Each datagram is answered as one
    /// question.
    /// </summary>
    public LoopbackDnsResponder Start()
    {
        Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var q = await _udp.ReceiveAsync();
                    var answer = Answer(q.Buffer);
                    await _udp.SendAsync(answer, answer.Length, q.RemoteEndPoint);
                }
            }
            catch (System.ObjectDisposedException) { }
            catch (SocketException) { }
        });
        return this;
    }

    private byte[] Answer(byte[] query)
    {
        // Question name from offset 12, then type and class.
        int p = 12;
        var labels = new List<string>();
        // Labels are length-prefixed ASCII ending at a zero byte; for example, "repo.test" is 4 r
        // e p o 4 t e s t 0. Afterwards p points at that zero byte.
        while (query[p] != 0) { labels.Add(Encoding.ASCII.GetString(query, p + 1, query[p])); p += query[p] + 1; }
        int type = (query[p + 1] << 8) | query[p + 2];
        // Type sits at p+1 and p+2 and class at p+3 and p+4, so qend is the first byte past the
        // question.
        int qend = p + 5;
        var name = string.Join(".", labels);

        var records = new List<byte[]>();
        if (type == 1 && _a.TryGetValue(name, out var address))
            records.Add(Record(1, address));
        else if (type == 33 && _srv.TryGetValue(name, out var s))
            records.Add(Record(33, Be16(s.Priority).Concat(Be16(s.Weight)).Concat(Be16(s.Port)).Concat(Name(s.Target)).ToArray()));
        // NOERROR or NXDOMAIN is decided by the name alone. A known name asked for the other
        // record type therefore gets NOERROR with zero answers, which is the empty reply the
        // caching test relies on.
        bool known = _a.ContainsKey(name) || _srv.ContainsKey(name);

        var answer = new List<byte>();
        answer.AddRange(query.Take(2));
        // 0x8180 marks a response with recursion desired and available and response code 0; 0x8183
        // is the same with code 3, NXDOMAIN.
        answer.AddRange(Be16((ushort)(known ? 0x8180 : 0x8183)));
        // Counts follow: one question, the matched answers, then no authority and no additional
        // records.
        answer.AddRange(Be16(1));
        answer.AddRange(Be16((ushort)records.Count));
        answer.AddRange(Be16(0));
        answer.AddRange(Be16(0));
        // Copies the question verbatim, bytes 12 up to qend, so the compression pointer to offset
        // 12 in each record points at the name.
        answer.AddRange(query.Skip(12).Take(qend - 12));
        records.ForEach(answer.AddRange);
        return answer.ToArray();
    }

    // Owner name: pointer to the question name at offset 12; class IN, TTL 300.
    private static byte[] Record(ushort type, byte[] data) =>
        new byte[] { 0xC0, 12 }.Concat(Be16(type)).Concat(Be16(1)).Concat(new byte[] { 0, 0, 1, 44 }).Concat(Be16((ushort)data.Length)).Concat(data).ToArray();

    /// <summary>
    /// Big-endian, as DNS sends it; for example, 4712 becomes 0x12 0x68.
    /// </summary>
    private static byte[] Be16(ushort v) => new[] { (byte)(v >> 8), (byte)v };

    /// <summary>
    /// Encodes a dotted name as length-prefixed labels ending in a zero byte, with no compression.
    /// </summary>
    private static byte[] Name(string name) =>
        name.Split('.').SelectMany(l => new[] { (byte)l.Length }.Concat(Encoding.ASCII.GetBytes(l))).Append((byte)0).ToArray();

    public void Dispose() => _udp.Dispose();
}

public class DnsResolverTests
{
    private static IDnsResolver CreateResolver(IPEndPoint server)
    {
        // As the host's repository finder reaches it: the factory through the object factory.
        ObjectFactorySetup.LoadAssemblies(_ => true);
        // The assemblies are loaded and the factory installed before CreateInstance looks up
        // IDnsResolverFactory.
        ObjectFactorySetup.Install();
        return ObjectFactory.CreateInstance<IDnsResolverFactory>().CreateStandaloneResolver().WithServerEndPoint(server);
    }

    [Fact]
    public void StandaloneResolverAnswersServiceAndAddressRecordsFromTheServer()
    {
        using var dns = new LoopbackDnsResponder()
            .AddSrv("_cube._https.repo.test", 10, 5, 4712, "host1.repo.test")
            .AddA("host1.repo.test", IPAddress.Parse("10.1.2.3"))
            .Start();
        var resolver = CreateResolver(dns.EndPoint);

        // The responder holds SRV data only under _cube._https.repo.test, so a single answer shows
        // the resolver built that name from the domain, service and protocol.
        var srv = resolver.GetServiceRecords("repo.test", "cube", "https").Single();
        Assert.Equal((10, 5, 4712, "host1.repo.test"), (srv.Priority, srv.Weight, srv.Port, srv.Target));

        Assert.Equal(new object[] { IPAddress.Parse("10.1.2.3") }, resolver.GetHostAddresses("host1.repo.test").ToArray());
    }

    [Fact]
    public void NameTheServerDoesNotKnowIsNotFoundAndStaysNotFoundFromTheCache()
    {
        using var dns = new LoopbackDnsResponder().AddA("known.repo.test", IPAddress.Loopback).Start();
        var resolver = CreateResolver(dns.EndPoint);

        // unknown.repo.test gets response code 3 and yields an empty list.
        Assert.Empty(resolver.GetHostAddresses("unknown.repo.test"));

        // Disposing closes the socket and ends the receive loop, so no further query is answered.
        dns.Dispose();
        // The server is gone: the answer comes from the resolver cache.
        Assert.Empty(resolver.GetHostAddresses("unknown.repo.test"));
    }

    [Fact]
    public void DefaultResolverAsksItsConfiguredServerForServiceRecords()
    {
        using var dns = new LoopbackDnsResponder()
            .AddSrv("_cube._https.default.test", 20, 1, 4713, "host2.default.test")
            .Start();
        // DefaultDnsResolver is pointed at the responder directly through its address and port,
        // without the object factory.
        var resolver = new DefaultDnsResolver { ServerAddress = dns.EndPoint.Address, ServerPort = dns.EndPoint.Port };

        var srv = resolver.GetServiceRecords("default.test", "cube", "https").Single();
        Assert.Equal((20, 1, 4713, "host2.default.test"), (srv.Priority, srv.Weight, srv.Port, srv.Target));
    }

    [Fact]
    public void EmptyAddressReplyCachedForANameDoesNotAnswerItsServiceQuery()
    {
        using var dns = new LoopbackDnsResponder()
            .AddSrv("_cube._https.typed.test", 30, 2, 4714, "host3.typed.test")
            .Start();
        var resolver = CreateResolver(dns.EndPoint);

        // The A query on the SRV name gets NOERROR with no answers (see known in Answer). The SRV
        // lookup that follows must still reach the server rather than reuse that empty reply.
        Assert.Empty(resolver.GetHostAddresses("_cube._https.typed.test"));

        Assert.Equal(4714, resolver.GetServiceRecords("typed.test", "cube", "https").Single().Port);
    }

    [Fact]
    public void StartOfAuthorityRecordKeepsItsMinimumThroughSerialization()
    {
        var soa = new SOA { Name = "repo.test", Type = DnsType.SOA, TTL = 300, DomainName = "ns.repo.test", Maintainer = "admin.repo.test", Serial = 7, Refresh = 3600, Retry = 600, Expire = 86400, Minimum = 120 };
        var serializer = new DnsSerializer();

        // Serializes a response holding only the SOA and reads it back. Expire and Minimum, the
        // last two SOA fields on the wire, are checked so that any shift in field layout shows.
        var read = (SOA)serializer.DeserializeMessage(serializer.SerializeMessage(new DnsResponse { Flags = 0x8180, Answers = new DnsRecord[] { soa } })).Answers.Single();

        Assert.Equal((86400u, 120u), (read.Expire, read.Minimum));
    }
}
