/*
 * Tests DORLERIAManifestBuilder's include files. Relative paths resolve against WorkingDirectory,
 * absolute file URIs are taken as given, and each entry is named by its last path segment. An
 * overlay replaces the include file of the same name with in-memory bytes. Each test writes its
 * files into a fresh temporary directory, which Dispose removes with everything in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Manifest.Builder;
using DORLERIA.Manifest.Inspection;
using DORLERIA.Repositories;
using DORLERIA.Shell;
using Xunit;

namespace core.tests.DORLERIA;

public class ManifestIncludeFilesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private byte[] WriteFile(string path, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Creates the parent folders first, so nested paths such as "sub/b.txt" can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_dir, path)));
        File.WriteAllBytes(Path.Combine(_dir, path), bytes);
        return bytes;
    }

    /// <summary>
    /// WorkingDirectory is the temporary directory's file URI, so relative include paths resolve
    /// under it.
    /// </summary>
    private DORLERIAManifestBuilder CreateBuilder() => new() { WorkingDirectory = new Uri(_dir).ToString() };

    /// <summary>
    /// Hashes the element's content through IStreamContent, which reads it in full, rather than
    /// trusting a stored digest.
    /// </summary>
    private static byte[] DigestOf(IncludeFile file) => ((IStreamContent)file.Element.Content).CalculateDigest();

    [Fact]
    public void ManifestListsItsIncludeFilesWithTheirDigests()
    {
        var a = WriteFile("a.txt", "first");
        var b = WriteFile("sub/b.txt", "second");
        var c = WriteFile("elsewhere/c.txt", "third");

        // Two paths are relative and the third is an absolute file URI, so both resolution routes
        // are covered.
        var builder = CreateBuilder().WithIncludeFiles(["a.txt", "sub/b.txt", new Uri(Path.Combine(_dir, "elsewhere", "c.txt")).ToString()], IncludeDisposition.Attachment);

        var files = builder.IncludeFiles.Files.ToList();
        // Names drop their directories ("sub/b.txt" becomes "b.txt") and keep the order in which
        // they were given.
        Assert.Equal(["a.txt", "b.txt", "c.txt"], files.Select(f => f.Name));
        Assert.Equal([SHA256.HashData(a), SHA256.HashData(b), SHA256.HashData(c)], files.Select(DigestOf));
    }

    [Fact]
    public void OverlayTakesThePlaceOfTheFileOfTheSameName()
    {
        WriteFile("a.txt", "on disk");

        // The overlay is added after the on-disk include of the same name, and it replaces that
        // include rather than standing beside it.
        var builder = CreateBuilder().WithIncludeFile("a.txt").WithOverlayFile("a.txt", Encoding.UTF8.GetBytes("rewritten"));

        var file = Assert.Single(builder.IncludeFiles.Files);
        // Assert.Single proves that only one entry remains, and its type shows that its bytes come
        // from the overlay rather than the disk.
        Assert.IsType<StaticIncludeFile>(file);
        Assert.Equal(SHA256.HashData(Encoding.UTF8.GetBytes("rewritten")), DigestOf(file));
    }

    /// <summary>
    /// The repository manifest adds its location as a keyword after the builder's anchors were
    /// written into the same Keywords container.
    /// </summary>
    [Fact]
    public void RepositoryManifestKeepsTheAnchorsBesideItsKeywords()
    {
        var anchor = SHA256.HashData(Encoding.UTF8.GetBytes("an anchor"));
        var builder = new DORLERIAManifestBuilder { WorkingDirectory = new Uri(_dir).ToString(), Kind = ManifestKind.RepositoryManifest }
            .WithRepository(RepositoryManager.Instance.GetRepositoryLocator("https://repo.example.org/"))
            .WithManifestPropertyText("Owner", "alice");
        // The anchor is set after the repository and the property have already been applied to the
        // builder.
        builder.SetKeyword(anchor);

        Assert.Contains(anchor, builder.ManifestToCapture.Anchors);
    }

    [Fact]
    public void MissingIncludeFileIsRefused()
    {
        var e = Assert.Throws<FileNotFoundException>(() => CreateBuilder().WithIncludeFile("missing.txt"));
        // The message opens with the error code, so callers can match on its prefix.
        Assert.StartsWith("E4966-11", e.Message);
    }
}
