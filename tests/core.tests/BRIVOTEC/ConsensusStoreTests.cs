/*
 * Tests the consensus store at three levels: the accessor over a temporary SQL2DB file, one node
 * built from a brivotec XML file, and three nodes of one contingent that elect a master and share
 * an attachment. The node tests write their manifest and configuration into a temporary directory
 * and add it to the manifest cache's search path. DetectDrivers runs before any connection string
 * is resolved. Nodes are found by polling ComponentRegistry, then stopped and unregistered before
 * the asserts, so a failing assertion leaves no node running.
 */
using System.Security.Cryptography;
using System.Text;
using BRIVOTEC.Consensus;
using BRIVOTEC.Consensus.Database;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Contingent;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Infrastructure;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Utilities;
using BRIVOTEC.Security;
using Common.Data;
using DRATAVEL.Data;
using DRATAVEL.Security;
using ELNEVAN;
using global::SQL2DB.BlockDevices;
using global::SQL2DB.Client;
using Xunit;

namespace core.tests.BRIVOTEC;

/// <summary>
/// The consensus store: the BRIVOTEC accessor over a new SQL2DB container (stubs/libdb), as
/// BRIVOTECDatabaseFactory builds it for a consensus node.
/// </summary>
[Collection("SQL2DB engine")]
public class ConsensusStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own database file.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), "consensus-" + Guid.NewGuid().ToString("N") + ".vdb");

    /// <summary>
    /// Pooled connections and block devices are released before the file is deleted.
    /// </summary>
    public void Dispose()
    {
        ConnectionPool.Instance.Clear();
        BlockDeviceManager.Cleanup();
        File.Delete(_file);
    }

    [Fact]
    public void InsertedAttachmentIsStoredAndReadBackThroughTheAccessor()
    {
        DbProviderDetector.DetectDrivers();
        // The connection string names the VDB provider, the file and the catalog. The ticket
        // stands for an authenticated user.
        var da = BRIVOTECDatabaseFactory.CreateDatabase($"Provider=VDB;Data Source={_file};Initial Catalog=cube;BlockDeviceDriver=cs:", new AuthorizationTicket { UserName = "consensus", IsAuthenticated = true });
        var address = NetworkAddressManager.AllocateAddress();
        // OpenNode registers the address in the store, and the test expects a nonzero result.
        Assert.NotEqual(0, da.OpenNode(address, "consensus-test", "key-1", new byte[] { 1, 2, 3 }, "contingent-test"));

        var key = ConsensusKeyFactory.FromText("insert " + Guid.NewGuid());
        var content = Encoding.UTF8.GetBytes("inserted content");
        var insert = new AttachParameters { Content = content, ContentType = "text/plain", ContentKey = SHA256.HashData(content), Index = "one" };
        // One attach parameter gives one result. A key that has not been used before gives
        // Inserted.
        var stored = da.CaptureAttachments(address, key, DateTime.UtcNow, new[] { insert }).Single();
        Assert.Equal(AttachDisposition.Inserted, stored.Disposition);

        var read = da.ReadAttachments(address, key, new QueryParameters { Direction = QueryDirection.Forward }).Single();
        Assert.Equal(("text/plain", "one", "inserted content"), (read.ContentType, read.ContentIndex, Encoding.UTF8.GetString(read.Content)));
        // A fresh key returns no attachments, so reads are scoped by key.
        Assert.Empty(da.ReadAttachments(address, ConsensusKeyFactory.FromText("other " + Guid.NewGuid()), new QueryParameters()));
    }

    [Fact]
    public async Task NodeOfABrivotecXmlIsCreatedByTypeNameStartedAndOpensItsStore()
    {
        // await using runs DisposeAsync, which leaves the adapters' worker thread before disposing
        // them.
        await using var net = new LoopbackAdapters();
        var adapter = net.Create("A");
        // The port is free when checked and is bound by the configuration below.
        var port = LoopbackAdapters.FreeEndpoint().Port;
        var dir = Path.Combine(Path.GetTempPath(), "brivotec-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The manifest names the contingent "store.test" and lists the endpoint the node will
        // bind.
        File.WriteAllText(Path.Combine(dir, "store.test.xml"), $"<ContingentManifest xmlns='urn:bralera.com:contingent:4776'><ContingentName>store.test</ContingentName><EndPoint>127.0.0.1:{port}</EndPoint></ContingentManifest>");
        ContingentManifestCache.Instance.SearchPath.Add(dir);
        DbProviderDetector.DetectDrivers();
        var name = "n" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var xml = Path.Combine(dir, "brivotec.xml");
        File.WriteAllText(xml, $"<Configuration><Machine condition='*'><Bind endpoint='127.0.0.1:{port}'/>"
            + $"<Node type='BRIVOTEC.Consensus.NetworkConsensusNode' networkname='{name}' database='Provider=VDB;Data Source={_file};Initial Catalog=cube;BlockDeviceDriver=cs:' contingent='store.test' localdirectory='{dir}'/></Machine></Configuration>");

        // Applying the file binds the endpoint on the adapter and creates the node from its full
        // type name.
        new ConfigurationLoader().WithFile(xml).Apply(adapter);

        NetworkConsensusNode node = null;
        // Polls up to 100 times, 300 ms apart (30 s), until the named node is registered and has
        // an address. The delay runs after each failed attempt.
        for (var i = 0; i < 100 && node?.Address == null; i++, await Task.Delay(300))
            node = ComponentRegistry.Instance.GetComponents().OfType<NetworkConsensusNode>().FirstOrDefault(n => n.NetworkName == name);
        node?.Stop();
        // Waits at most 50 x 100 ms = 5 s for the node to report it has stopped.
        for (var i = 0; i < 50 && node?.IsStarted == true; i++)
            await Task.Delay(100);
        // Unregistering keeps this node out of later tests' registry scans.
        ComponentRegistry.Instance.UnRegister(node);
        Assert.NotNull(node?.Address);
        Assert.False(node.IsStarted);
        Assert.Contains($"127.0.0.1:{port}", string.Join(" ", adapter.GetAdapterBindings(BindScope.Local).SelectMany(b => b.PhysicalEndpoints)));
    }

    [Fact]
    public async Task ThreeNodesOfBrivotecXmlFilesReachReadyAndTheViewerListsTheirStatus()
    {
        await using var net = new LoopbackAdapters();
        var dir = Path.Combine(Path.GetTempPath(), "brivotec-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // One free port for each of the three nodes. All three are listed in the single manifest
        // below.
        var ports = Enumerable.Range(0, 3).Select(_ => LoopbackAdapters.FreeEndpoint().Port).ToArray();
        var contingent = "c" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".test";
        File.WriteAllText(Path.Combine(dir, contingent + ".xml"), $"<ContingentManifest xmlns='urn:bralera.com:contingent:4776'><ContingentName>{contingent}</ContingentName>"
            + string.Concat(ports.Select(p => $"<EndPoint>127.0.0.1:{p}</EndPoint>")) + "</ContingentManifest>");
        ContingentManifestCache.Instance.SearchPath.Add(dir);
        DbProviderDetector.DetectDrivers();
        var adapters = ports.Select(_ => net.Create("N")).ToArray();
        // Each adapter grants read and write to every adapter's key, its own included, and then
        // read to the public.
        foreach (var a in adapters) foreach (var b in adapters) a.ACL.AddEntry(CredentialSelectorFactory.CreateSelector(b.LocalAddress.PublicKey), "read", "write");
        foreach (var a in adapters) a.ACL.AddEntry(CredentialSelectorFactory.CreatePublicSelector(), "read");
        var names = new List<string>();
        for (var i = 0; i < 3; i++)
        {
            names.Add("n" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var xml = Path.Combine(dir, $"brivotec{i}.xml");
            File.WriteAllText(xml, $"<Configuration><Machine condition='*'><Bind endpoint='127.0.0.1:{ports[i]}' publish='true'/>"
                + $"<Node type='BRIVOTEC.Consensus.NetworkConsensusNode' networkname='{names[i]}' database='Provider=VDB;Data Source={Path.Combine(dir, names[i] + ".vdb")};Initial Catalog=cube;BlockDeviceDriver=cs:' contingent='{contingent}' localdirectory='{dir}'/></Machine></Configuration>");
            new ConfigurationLoader().WithFile(xml).Apply(adapters[i]);
        }
        NetworkConsensusNode[] nodes = null;
        // Polls up to 200 times, 300 ms apart (60 s), until all three named nodes report ready.
        for (var i = 0; i < 200 && !(nodes?.Count(n => n.IsReady) == 3); i++, await Task.Delay(300))
            nodes = ComponentRegistry.Instance.GetComponents().OfType<NetworkConsensusNode>().Where(n => names.Contains(n.NetworkName)).ToArray();
        // the viewer's node-listing over the ring: each node's status, as a consensus node of three
        var viewed = (await ELNEVANContingentManager.Instance.GetViewer(contingent).GetContingentNodes()).Nodes;
        // Each node's store grants read and write to "anonymous".
        foreach (var node in nodes) node.Database.Manifest(new[] { AccessPrivilege.Read, AccessPrivilege.Write }.Select(p => new AccessControlRecord { UserName = "anonymous", Privilege = p }).ToArray());
        var key = ConsensusKeyFactory.FromText("attach " + Guid.NewGuid());
        var content = Encoding.UTF8.GetBytes("attached content");
        // The insert request for a new key from node 0 starts a congregation for that key.
        nodes[0].SendToNetwork(MessageFactory.CreateInsertRequest(nodes[0], key, nodes[0].Address));
        NetworkConsensusNode master = null;
        // Polls until some node's state for the key is Master. Its master list then holds the
        // members.
        for (var i = 0; i < 100 && master == null; i++, await Task.Delay(300))
            master = nodes.FirstOrDefault(n => n.DSM.Acquire(key).State is global::BRIVOTEC.Consensus.Data.CongregationStates.Master);
        var ml = master?.DSM.Acquire(key).MasterList;
        // The attachment is sent to the first member of the master list.
        nodes[0].SendToNetwork(new AttachMessage { Recipient = ml?.Members.First(), Sender = nodes[0].Address, Timestamp = TimestampFactory.GetNextTimestamp(), Key = key, Radicals = new() { new AttachParameters { Content = content, ContentType = "text/plain", ContentKey = SHA256.HashData(content), Index = "one" } } });
        var other = nodes.FirstOrDefault(n => n != master && ml?.Members.Contains(n.Address) == true);
        IEnumerable<AttachResult> read = null;
        // Reads from a member other than the master show the attachment reached it. The loop ends
        // at the first non-null result.
        for (var i = 0; i < 30 && read == null; i++, await Task.Delay(300))
            read = other?.ReadAttachments(other.DSM.Acquire(key), new QueryParameters { Direction = QueryDirection.Forward });
        // Readiness is counted before the nodes are stopped.
        var ready = nodes.Count(n => n.IsReady);
        foreach (var node in nodes) { node.Stop(); ComponentRegistry.Instance.UnRegister(node); }
        Assert.Equal(3, ready);
        // Both sides are sorted, since the viewer may list nodes in any order.
        Assert.Equal(names.Order().Select(n => (n, true, 3)), viewed.Select(n => (n.NetworkName, n.IsConsensusNode, n.NumberOfNodes)).Order());
        Assert.NotNull(other);
        Assert.Equal("attached content", Encoding.UTF8.GetString(read.Single().Content));
    }
}
