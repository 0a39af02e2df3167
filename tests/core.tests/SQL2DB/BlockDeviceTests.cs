/*
 * Tests a file-backed block device container, with and without password protection, and the
 * segment map that decides which data block supplies each byte range. Map registers the temp path
 * with the shared BlockDeviceManager and finds the container by the key it returns. Write and Read
 * wrap IOParameters around ASCII text. Calling Cleanup between two Map calls forces a real reopen
 * from disk, and Dispose runs Cleanup again before deleting the file.
 */
using global::SQL2DB.BlockDevices;
using global::SQL2DB.BlockDevices.Abstract;
using global::SQL2DB.BlockDevices.Data;
using Security.P4363;
using Xunit;

namespace core.tests.SQL2DB;

/// <summary>
/// Containers of device files (BDCS): written, closed, reopened and read back.
/// </summary>
public class BlockDeviceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own container file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), "bdcs-" + Guid.NewGuid().ToString("N") + ".vdb");

    public void Dispose()
    {
        BlockDeviceManager.Cleanup();
        File.Delete(_path);
    }

    private BlockDeviceContainer Map(ProtectionParameters protection = null)
    {
        // Single throws unless exactly one mapped container carries the returned key.
        var key = BlockDeviceManager.Instance.MapDirectory(new BlockDeviceContainerParameters { FilesDirectory = _path, BlockDeviceDriver = "cs:", Protection = protection });
        return BlockDeviceManager.Instance.Containers.Single(c => c.ContainerKey == key);
    }

    private static void Write(BlockDeviceFile file, long offset, string text)
    {
        var data = System.Text.Encoding.ASCII.GetBytes(text);
        file.Write(new IOParameters { Buffer = data, Length = data.Length, FileOffset = offset });
    }

    private static string Read(BlockDeviceFile file, long offset, int length)
    {
        var data = new byte[length];
        file.Read(new IOParameters { Buffer = data, Length = length, FileOffset = offset });
        // Unwritten bytes come back as NUL and are shown as dots, so holes are visible in the
        // asserted strings.
        return System.Text.Encoding.ASCII.GetString(data).Replace('\0', '.');
    }

    // key identifiers are Base32 (20 bytes)
    private const string KeyID = "MFRGGZDFMZTWQ2LKNNWG23TPOBYXE43U";

    private static ProtectionParameters Password(string password)
        => new ProtectionParameters { Method = "password", KeyIdentifier = KeyID, Credential = new PasswordCredential { KeyIdentifier = KeyID, Password = password } };

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FilesSurviveClosingAndReopening(bool isprotected)
    {
        // The file gets abcdefgh at 0, then XY at 4 giving abcdXYgh, then end at 12; the size
        // becomes 12+3=15 and bytes 8 to 11 stay unwritten.
        var container = Map(isprotected ? Password("secret") : null);
        Assert.Equal(isprotected, container.IsProtected);
        var file = container.Open("shop.catalog");
        Write(file, 0, "abcdefgh");
        Write(file, 4, "XY");
        Write(file, 12, "end");
        var scratch = container.Open("scratch", DeviceKind.TEMP);
        Write(scratch, 0, "tmp");
        Assert.Equal("tmp", Read(scratch, 0, 3));
        scratch.Close();
        file.Close();
        // Cleanup releases the mapping, so the next Map reads the container back from the file.
        BlockDeviceManager.Cleanup();

        container = Map(isprotected ? Password("secret") : null);
        file = container.Open("shop.catalog");
        Assert.Equal(15, file.FileSize);
        Assert.Equal("abcdXYgh....end", Read(file, 0, 15));
        // a write after reopening is newer than the blocks loaded
        Write(file, 5, "ZZ");
        // ZZ at offset 5 overwrites Y and f, so bytes 4 to 7 now read XZZh.
        Assert.Equal("XZZh", Read(file, 4, 4));
        // a temporary file keeps nothing
        Assert.Equal(0, container.Open("scratch", DeviceKind.TEMP).FileSize);
    }

    [Fact]
    public void ProtectingAMountedContainerFailsWhileItCannotBeRewritten()
    {
        var container = Map();
        Write(container.Open("shop.catalog"), 0, "abc");
        // The container already holds written data while mapped, and SetProtection is expected to
        // throw and leave it unprotected.
        Assert.Throws<InvalidOperationException>(() => container.SetProtection(Password("secret")));
        Assert.False(container.IsProtected);
    }

    /// <summary>
    /// Each range is rendered as offset+length:TS@contentOffset, with a dash where no block
    /// supplies content.
    /// </summary>
    private static string Layout(BlockDeviceSegmentMap map, long offset, long length)
        => string.Join(" ", map.Read(offset, length).Select(r => $"{r.FileOffset}+{r.Length}:{(r.Content == null ? "-" : r.Content.TS + "@" + r.ContentOffset)}"));

    [Fact]
    public void SegmentMapKeepsTheNewestBlockOfEachRange()
    {
        var map = new BlockDeviceSegmentMap();
        map.Insert(new DataBlock { LBA = 0, Length = 10, TS = 1 });
        // appended after a hole
        map.Insert(new DataBlock { LBA = 12, Length = 4, TS = 2 });
        // newer, over the middle of the first block
        map.Insert(new DataBlock { LBA = 4, Length = 2, TS = 3 });
        // older, over everything: it only fills the hole
        map.Insert(new DataBlock { LBA = 0, Length = 16, TS = 0 });

        // Block 3 splits block 1 into 0+4, 4+2 and 6+4, and the last part starts 6 bytes into
        // block 1. The older block 0 shows only in the hole at 10 to 12, and 16 to 18 lies past
        // every block.
        Assert.Equal("0+4:1@0 4+2:3@0 6+4:1@6 10+2:0@10 12+4:2@0 16+2:-", Layout(map, 0, 18));
        // A partial read clips segments to the request: offset 5 starts one byte into block 3.
        Assert.Equal("5+1:3@1 6+2:1@6", Layout(map, 5, 3));
        // Five segments remain: 0+4, 4+2, 6+4, 10+2 and 12+4; the trailing range with no content
        // is not a segment.
        Assert.Equal(5, map.SegmentCount);
        // The segment returned for -1 ends at 16, the end of block 2 (12+4).
        Assert.Equal(16, map.GetSegment(-1).LBALimit);
    }
}
