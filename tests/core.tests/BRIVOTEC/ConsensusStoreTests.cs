using System.Security.Cryptography;
using System.Text;
using BRIVOTEC.Consensus.Database;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Network.Logical;
using Common.Data;
using DRATAVEL.Data;
using DRATAVEL.Security;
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
    private readonly string _file = Path.Combine(Path.GetTempPath(), "consensus-" + Guid.NewGuid().ToString("N") + ".vdb");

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
        var da = BRIVOTECDatabaseFactory.CreateDatabase($"Provider=VDB;Data Source={_file};Initial Catalog=cube;BlockDeviceDriver=cs:", new AuthorizationTicket { UserName = "consensus", IsAuthenticated = true });
        var address = NetworkAddressManager.AllocateAddress();
        Assert.NotEqual(0, da.OpenNode(address, "consensus-test", "key-1", new byte[] { 1, 2, 3 }, "contingent-test"));

        var key = ConsensusKeyFactory.FromText("insert " + Guid.NewGuid());
        var content = Encoding.UTF8.GetBytes("inserted content");
        var insert = new AttachParameters { Content = content, ContentType = "text/plain", ContentKey = SHA256.HashData(content), Index = "one" };
        var stored = da.CaptureAttachments(address, key, DateTime.UtcNow, new[] { insert }).Single();
        Assert.Equal(AttachDisposition.Inserted, stored.Disposition);

        var read = da.ReadAttachments(address, key, new QueryParameters { Direction = QueryDirection.Forward }).Single();
        Assert.Equal(("text/plain", "one", "inserted content"), (read.ContentType, read.ContentIndex, Encoding.UTF8.GetString(read.Content)));
        Assert.Empty(da.ReadAttachments(address, ConsensusKeyFactory.FromText("other " + Guid.NewGuid()), new QueryParameters()));
    }
}
