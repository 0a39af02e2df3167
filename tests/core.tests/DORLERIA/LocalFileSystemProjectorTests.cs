/*
 * Tests LocalFileSystemProjector, which maps slash-separated relative paths onto a root directory
 * for creating, opening, listing and deleting.
 */
using System;
using System.IO;
using DORLERIA.FileSystems;
using Xunit;

namespace core.tests.DORLERIA;

public class LocalFileSystemProjectorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void DirectoriesAreCreatedAndDeletedWithTheirFiles()
    {
        var fs = new LocalFileSystemProjector(_dir);

        fs.CreateDirectory("d");
        using (var stream = fs.OpenFile("d/f.txt", FileMode.CreateNew))
            stream.WriteByte(1);

        // GetFiles returns paths relative to the root, with forward slashes.
        Assert.Equal(["d/f.txt"], fs.GetFiles("d"));
        using (var stream = fs.OpenFile("d/f.txt", FileMode.Open, FileAccess.Read))
            Assert.Equal(1, stream.ReadByte());

        fs.Delete("d");
        Assert.False(Directory.Exists(Path.Combine(_dir, "d")));
        // Deleting a directory that is already gone does not throw.
        fs.Delete("d");
    }
}
