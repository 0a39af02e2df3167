/*
 * Drives DAVHandler4330 over HTTPS against FolderBinding, a binding that maps DAV paths onto a
 * temporary folder and answers each binding call directly on the file system. Locks live only in
 * an in-memory dictionary keyed by token. Each test instance gets its own folder seeded with a.txt
 * (5 bytes) and b.bin (3 bytes), plus its own server and client. Dispose removes the client, the
 * server and the folder. The tests cover PROPFIND listings, MKCOL and DELETE, PUT guarded by If
 * lock tokens, and a LOCK carrying a long Timeout list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Communication.Interfaces;
using Communication.Interfaces.DAV;
using Communication.Server.DAV;
using Communication.Server.DAV.Data;
using Xunit;

namespace core.tests.Communication;

/// <summary>
/// A WebDAV binding over a folder: files and subfolders, and locks kept in memory by token.
/// </summary>
internal sealed class FolderBinding : IDAVFileSystemBinding2
{
    /// <summary>
    /// Existence and kind are checked on disk at every read, so an object sees files created or
    /// deleted after it was built.
    /// </summary>
    private sealed class FolderObject : DAVObject
    {
        public string FullPath;
        public override bool IsCollection => Directory.Exists(FullPath);
        public override bool IsFile => File.Exists(FullPath);
        public override bool IsExisting => IsCollection || IsFile;
    }

    /// <summary>
    /// Creates or truncates the target file, then copies the whole source stream into it.
    /// </summary>
    private sealed class FileWriter : IStreamBinding
    {
        public string FullPath;
        public void Write(Stream stream)
        {
            using var file = File.Create(FullPath);
            stream.CopyTo(file);
        }
    }

    private readonly string _root;
    /// <summary>
    /// Maps each token key to the slash-joined path it was taken on; QueryLock, Unlock and
    /// LockDiscovery read only this map.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _locks = new ConcurrentDictionary<string, string>();

    public FolderBinding(string root) => _root = root;

    /// <summary>
    /// Segments are joined under the root with Path.Combine, so an empty path gives the root itself
    /// with a null Name. FileSize is null for anything that is not an existing file, such as a
    /// folder or a name not yet created.
    /// </summary>
    private FolderObject Get(IEnumerable<string> path)
    {
        var p = path.ToArray();
        var full = Path.Combine(new[] { _root }.Concat(p).ToArray());
        return new FolderObject
        {
            FullPath = full, Path = p, Name = p.LastOrDefault(), ContentType = "application/octet-stream",
            FileSize = File.Exists(full) ? new FileInfo(full).Length : null,
        };
    }

    /// <summary>
    /// Only objects made by Get can be passed back; any other IDAVObject fails the cast.
    /// </summary>
    private static string Full(IDAVObject o) => ((FolderObject)o).FullPath;

    public IDAVObject GetSingle(IEnumerable<string> path, bool translate = false) => Get(path);
    /// <summary>
    /// Writes an empty file and returns a fresh object, so IsFile is now true and FileSize reads 0.
    /// </summary>
    public IDAVObject CreateFile(IDAVObject info) { File.WriteAllBytes(Full(info), new byte[0]); return Get(info.Path); }
    public IDAVObject CreateCollection(IDAVObject info) { Directory.CreateDirectory(Full(info)); return Get(info.Path); }
    /// <summary>
    /// Collections are removed recursively together with everything inside them.
    /// </summary>
    public void Delete(IDAVObject info) { if (info.IsCollection) Directory.Delete(Full(info), true); else File.Delete(Full(info)); }
    /// <summary>
    /// The lock handle is ignored; the file is written only when the returned binding's Write runs.
    /// </summary>
    public IStreamBinding GetStreamBinding(IDAVObject info, object lockhandle) => new FileWriter { FullPath = Full(info) };

    public async Task<int> ReadContent(IDAVObject info, Stream destination)
    {
        using var file = File.OpenRead(Full(info));
        await file.CopyToAsync(destination);
        // Returns 0 whatever number of bytes was copied.
        return 0;
    }

    /// <summary>
    /// The timeout is ignored, so each lock stays in the map until Unlock removes its key.
    /// </summary>
    public DAVLockToken Lock(IDAVObject info, DAVLockSpec spec, TimeSpan? timeout = null)
    {
        var token = new DAVLockToken(spec);
        _locks[token.Key] = string.Join("/", info.Path);
        return token;
    }

    public Task<DAVLockToken> LockAsync(IDAVObject info, DAVLockSpec spec, TimeSpan? timeout = null) => Task.FromResult(Lock(info, spec, timeout));
    public void Unlock(IDAVObject info, string key) => _locks.TryRemove(key, out _);
    /// <summary>
    /// Yields true only when every token the condition names is held, whatever path it was taken
    /// on; a condition naming no tokens also yields true, because All over nothing is true.
    /// Otherwise it yields null.
    /// </summary>
    public object QueryLock(IDAVObject info, IDAVCondition c) => c.GetLockTokens().All(_locks.ContainsKey) ? true : null;

    /// <summary>
    /// Builds prop/lockdiscovery with one activelock/locktoken/href entry for each token held on
    /// exactly this path.
    /// </summary>
    public DAVXmlDocument LockDiscovery(IDAVObject info, string tokenaffected = null)
    {
        var doc = new DAVXmlDocument();
        var discovery = doc.CreateDAVElement(doc.Initialize("prop"), "lockdiscovery");
        foreach (var held in _locks.Where(l => l.Value == string.Join("/", info.Path)))
            doc.CreateDAVElement(doc.CreateDAVElement(doc.CreateDAVElement(discovery, "activelock"), "locktoken"), "href", held.Key);
        return doc;
    }

    /// <summary>
    /// A depth of 1 or more adds only the direct children of a collection, sorted by full path so
    /// the order is stable. Files get getcontentlength, while anything else, including a missing
    /// object, gets resourcetype/collection.
    /// </summary>
    public DAVXmlDocument PropFind(IDAVObject info, DAVPropFindParameters argument)
    {
        var doc = new DAVXmlDocument();
        var multistatus = doc.Initialize("multistatus");
        var objects = new List<IDAVObject> { info };
        if (info.IsCollection && argument.Depth >= 1)
            objects.AddRange(Directory.EnumerateFileSystemEntries(Full(info)).OrderBy(e => e).Select(e => Get(info.Path.Append(Path.GetFileName(e)))));
        foreach (var o in objects)
        {
            var response = doc.CreateDAVElement(multistatus, "response");
            doc.CreateDAVElement(response, "href", "/" + string.Join("/", o.Path));
            var prop = doc.CreateDAVElement(doc.CreateDAVElement(response, "propstat"), "prop");
            if (o.IsFile)
                doc.CreateDAVElement(prop, "getcontentlength", o.FileSize.ToString());
            else
                doc.CreateDAVElement(doc.CreateDAVElement(prop, "resourcetype"), "collection");
        }
        return doc;
    }

    public Action<IEnumerable<string>> OnChangeNotify { get; set; }
    /// <summary>
    /// These members are stubs: GetService returns null, and content formats, copy/move, metadata
    /// and PROPPATCH throw NotSupportedException.
    /// </summary>
    public object GetService(Type serviceType) => null;
    public void GetContent(IDAVObject o, object to, DAVContentFormat format) => throw new NotSupportedException();
    public void CopyMove(IDAVObject source, string[] destination, bool move) => throw new NotSupportedException();
    public object ReadMetadata(IDAVObject info, string newname) => throw new NotSupportedException();
    public void WriteMetadata(IEnumerable<string> destination, IEnumerable<object> metadata) => throw new NotSupportedException();
    public DAVXmlDocument PropPatch(IDAVObject info, DAVPropPatchParameters argument) => throw new NotSupportedException();
}

public sealed class DAVHandlerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own "dav"-prefixed
    /// temporary folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dav").FullName;
    private readonly LoopbackHttpsServer _server;
    private readonly HttpClient _client;

    public DAVHandlerTests()
    {
        File.WriteAllText(Path.Combine(_folder, "a.txt"), "hello");
        File.WriteAllBytes(Path.Combine(_folder, "b.bin"), new byte[] { 1, 2, 3 });
        _server = new LoopbackHttpsServer(new DAVHandler4330 { Binding = new FolderBinding(_folder) });
        _client = _server.CreateClient();
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Headers are added without validation, so DAV headers such as Depth, If and Timeout go out as
    /// written. The relative path resolves against the client's BaseAddress.
    /// </summary>
    private Task<HttpResponseMessage> Send(string method, string path, HttpContent content = null, params (string, string)[] headers)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = content };
        foreach (var (name, value) in headers)
            request.Headers.TryAddWithoutValidation(name, value);
        return _client.SendAsync(request);
    }

    [Fact]
    public async Task PropfindDepthOneListsTheFilesWithTheirSizes()
    {
        // Depth 1 on the root lists the root, a.txt and b.bin. Only file responses carry
        // getcontentlength, so the root entry is filtered out and the sizes 5 and 3 of the seeded
        // files remain.
        var response = await Send("PROPFIND", "/", null, ("Depth", "1"));
        Assert.Equal(207, (int)response.StatusCode);

        var xml = new XmlDocument();
        xml.LoadXml(await response.Content.ReadAsStringAsync());
        var nm = new XmlNamespaceManager(xml.NameTable);
        nm.AddNamespace("D", "DAV:");
        var sizes = xml.SelectNodes("//D:response[D:propstat/D:prop/D:getcontentlength]", nm).Cast<XmlElement>()
            .Select(r => r.SelectSingleNode("D:href", nm).InnerText + "=" + r.SelectSingleNode(".//D:getcontentlength", nm).InnerText);
        Assert.Equal(new[] { "/a.txt=5", "/b.bin=3" }, sizes);
    }

    [Fact]
    public async Task MkcolThenDeleteCreateAndRemoveTheCollection()
    {
        Assert.True((await Send("MKCOL", "/sub")).IsSuccessStatusCode);
        Assert.True(Directory.Exists(Path.Combine(_folder, "sub")));
        // A second MKCOL on a collection that already exists must be refused with 405.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await Send("MKCOL", "/sub")).StatusCode);

        Assert.True((await Send("DELETE", "/sub")).IsSuccessStatusCode);
        Assert.False(Directory.Exists(Path.Combine(_folder, "sub")));
    }

    [Fact]
    public async Task PutNamingALockTokenNotHeldIsRefusedAndOneHeldIsAccepted()
    {
        // This token is not in the binding's map, so QueryLock yields null; the PUT must fail with
        // 412 and leave "hello" in the file.
        var refused = await Send("PUT", "/a.txt", new StringContent("changed"), ("If", "(<opaquelocktoken:e71d4fae-5dec-22d6-fea5-00a0c91e6be4>)"));
        Assert.Equal(HttpStatusCode.PreconditionFailed, refused.StatusCode);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(_folder, "a.txt")));

        var lockinfo = "<?xml version=\"1.0\"?><D:lockinfo xmlns:D=\"DAV:\"><D:lockscope><D:exclusive/></D:lockscope>"
            + "<D:locktype><D:write/></D:locktype></D:lockinfo>";
        var locked = await Send("LOCK", "/a.txt", new StringContent(lockinfo, Encoding.UTF8, "application/xml"));
        var xml = new XmlDocument();
        xml.LoadXml(await locked.Content.ReadAsStringAsync());
        // The first DAV:href in the LOCK reply is taken as the token to name in the next request's
        // If header.
        var token = xml.GetElementsByTagName("href", "DAV:")[0].InnerText;

        // The token is now in the map, so QueryLock yields true and the PUT overwrites the file.
        var accepted = await Send("PUT", "/a.txt", new StringContent("changed"), ("If", "(<" + token + ">)"));
        Assert.True(accepted.IsSuccessStatusCode);
        Assert.Equal("changed", File.ReadAllText(Path.Combine(_folder, "a.txt")));
    }

    [Fact]
    public async Task PutOfANewFileNamingALockTokenNotHeldLeavesNoFile()
    {
        // The refusal must come before any file is created, so a rejected PUT to a new name leaves
        // nothing behind.
        var refused = await Send("PUT", "/new.txt", new StringContent("new"), ("If", "(<opaquelocktoken:e71d4fae-5dec-22d6-fea5-00a0c91e6be4>)"));
        Assert.Equal(HttpStatusCode.PreconditionFailed, refused.StatusCode);
        Assert.False(File.Exists(Path.Combine(_folder, "new.txt")));
    }

    [Fact]
    public async Task LockWithTheTimeoutListAWindowsClientSendsIsGranted()
    {
        var lockinfo = "<?xml version=\"1.0\"?><D:lockinfo xmlns:D=\"DAV:\"><D:lockscope><D:exclusive/></D:lockscope>"
            + "<D:locktype><D:write/></D:locktype></D:lockinfo>";
        // The list holds Infinite and a second count above Int32.MaxValue (4,100,000,000 >
        // 2,147,483,647); the lock must still be granted.
        var locked = await Send("LOCK", "/b.bin", new StringContent(lockinfo, Encoding.UTF8, "application/xml"), ("Timeout", "Infinite, Second-4100000000"));
        Assert.True(locked.IsSuccessStatusCode);
    }
}
