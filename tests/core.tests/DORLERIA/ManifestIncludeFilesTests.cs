using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DORLERIA;
using DORLERIA.FileSystems;
using DORLERIA.Manifest.Builder;
using DORLERIA.Manifest.Inspection;
using Xunit;

namespace core.tests.DORLERIA;

public class ManifestIncludeFilesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private byte[] WriteFile(string path, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_dir, path)));
        File.WriteAllBytes(Path.Combine(_dir, path), bytes);
        return bytes;
    }

    private IncludeFiles CreateIncludeFiles() => new() { Working = new LocalFileSystemProjector(_dir), WorkingDirectory = new Uri(_dir).ToString() };

    private static byte[] DigestOf(IncludeFile file) => ((IStreamContent)file.Element.Content).CalculateDigest();

    [Fact]
    public void IncludeFilesAreListedByNameWithTheirDigests()
    {
        var a = WriteFile("a.txt", "first");
        var b = WriteFile("sub/b.txt", "second");
        var includes = CreateIncludeFiles();

        includes.Add("a.txt", IncludeDisposition.Attachment);
        includes.Add(new Uri(Path.Combine(_dir, "sub", "b.txt")).ToString(), IncludeDisposition.Attachment);

        Assert.Equal(["a.txt", "b.txt"], includes.Files.Select(f => f.Name));
        Assert.Equal(SHA256.HashData(a), DigestOf(includes.Files.First()));
        Assert.Equal(SHA256.HashData(b), DigestOf(includes.Files.Last()));
    }

    [Fact]
    public void StreamTakesThePlaceOfTheFileOfTheSameName()
    {
        WriteFile("a.txt", "on disk");
        var includes = CreateIncludeFiles();
        includes.Add("a.txt", IncludeDisposition.Inline);

        includes.Add("pages/a.txt", new MemoryStream(Encoding.UTF8.GetBytes("rewritten")));

        var file = Assert.Single(includes.Files);
        Assert.IsType<StaticIncludeFile>(file);
        Assert.Equal(SHA256.HashData(Encoding.UTF8.GetBytes("rewritten")), DigestOf(file));
    }

    [Fact]
    public void MissingIncludeFileIsRefused()
    {
        var e = Assert.Throws<FileNotFoundException>(() => CreateIncludeFiles().Add("missing.txt", IncludeDisposition.Attachment));
        Assert.StartsWith("E4966-11", e.Message);
    }
}
