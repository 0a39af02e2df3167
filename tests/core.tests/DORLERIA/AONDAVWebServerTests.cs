/*
 * Runs the WebDAV server on a free loopback port over a workspace whose collection is a temporary
 * folder holding a.txt and an empty sub folder, and talks to it with HttpClient. The tests cover
 * PROPFIND, the HTML listing with its stylesheet and logo, PUT followed by GET, MOVE, and the
 * error page for a missing file. Where a request changes content, the test checks the folder on
 * disk as well as the response. Dispose releases the client, server and workspace before deleting
 * the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml;
using Common;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Web.DAV;
using Xunit;

namespace core.tests.DORLERIA;

/// <summary>
/// The shell's WebDAV server over a workspace holding a file:// collection mounted at "t" from a
/// temporary folder.
/// </summary>
public sealed class AONDAVWebServerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("aondav").FullName;
    private readonly DORLERIAWorkspace _workspace = new DORLERIAWorkspace();
    private readonly AONDAVWebServer _server;
    private readonly HttpClient _client;

    public AONDAVWebServerTests()
    {
        ObjectFactorySetup.LoadAssemblies();
        ObjectFactorySetup.Install();
        File.WriteAllText(Path.Combine(_folder, "a.txt"), "hello");
        Directory.CreateDirectory(Path.Combine(_folder, "sub"));
        // The folder's file URI is mounted at t, the first segment of every request path below;
        // Wait blocks the constructor until the mount has finished.
        _workspace.Mount(new Uri(_folder).ToString(), new CollectionMountParameters { MountPath = "t" }).Wait();

        // Binding to port 0 lets the system pick a free port; the listener is stopped again so the
        // server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _server = new AONDAVWebServer(_workspace, null) { Port = port };
        _server.Start();
        _client = new HttpClient { BaseAddress = new Uri(_server.Location), Timeout = TimeSpan.FromSeconds(20) };
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
        _workspace.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task PropfindAndListingShowTheMountedFolder()
    {
        var propfind = new HttpRequestMessage(new HttpMethod("PROPFIND"), "/t");
        propfind.Headers.Add("Depth", "1");
        var response = await _client.SendAsync(propfind);
        // 207 is the WebDAV Multi-Status answer that carries one response element per resource.
        Assert.Equal(207, (int)response.StatusCode);
        var xml = new XmlDocument();
        xml.LoadXml(await response.Content.ReadAsStringAsync());
        var nm = new XmlNamespaceManager(xml.NameTable);
        nm.AddNamespace("D", "DAV:");
        // Each response becomes href=length for a file or href=dir for a collection; a.txt gives
        // 5, the length of "hello".
        var entries = xml.SelectNodes("//D:response", nm).Cast<XmlElement>().Select(r =>
            r.SelectSingleNode("D:href", nm).InnerText + "=" +
            (r.SelectSingleNode(".//D:resourcetype/D:collection", nm) != null ? "dir" : r.SelectSingleNode(".//D:getcontentlength", nm).InnerText));
        // Depth 1 yields the folder and its direct children; sorting by ordinal makes the expected
        // order fixed.
        Assert.Equal(new[] { "/t/a.txt=5", "/t/sub=dir", "/t=dir" }, entries.OrderBy(e => e, StringComparer.Ordinal));

        var listing = await _client.GetAsync("/t");
        Assert.Equal("text/html", listing.Content.Headers.ContentType.MediaType);
        var html = await listing.Content.ReadAsStringAsync();
        Assert.Contains("href=\"/default.css\"", html);
        Assert.Contains("<a href=\"/t/a.txt\">a.txt</a>", html);
        // Folder links end in a slash and file links do not.
        Assert.Contains("<a href=\"/t/sub/\">sub/</a>", html);

        Assert.Contains("table.listing", await _client.GetStringAsync("/default.css"));
        Assert.StartsWith("<svg", await _client.GetStringAsync("/logo-small.svg"));
    }

    [Fact]
    public async Task PutThenGetReturnsTheBytes()
    {
        // Created is expected because b.bin did not exist yet; the write has to reach the real
        // folder and come back on a GET.
        var put = await _client.PutAsync("/t/sub/b.bin", new ByteArrayContent(new byte[] { 9, 8, 7 }));
        Assert.Equal(HttpStatusCode.Created, put.StatusCode);

        Assert.Equal(new byte[] { 9, 8, 7 }, File.ReadAllBytes(Path.Combine(_folder, "sub", "b.bin")));
        Assert.Equal(new byte[] { 9, 8, 7 }, await _client.GetByteArrayAsync("/t/sub/b.bin"));
    }

    [Fact]
    public async Task MoveLeavesTheContentAtTheDestinationOnly()
    {
        var move = new HttpRequestMessage(new HttpMethod("MOVE"), "/t/a.txt");
        // Destination takes an absolute URL; TrimEnd keeps the joined path from having a double
        // slash.
        move.Headers.Add("Destination", _server.Location.TrimEnd('/') + "/t/sub/m.txt");
        Assert.Equal(HttpStatusCode.Created, (await _client.SendAsync(move)).StatusCode);

        Assert.Equal("hello", File.ReadAllText(Path.Combine(_folder, "sub", "m.txt")));
        Assert.False(File.Exists(Path.Combine(_folder, "a.txt")));
    }

    [Fact]
    public async Task MissingFileAnswersTheErrorPage()
    {
        var response = await _client.GetAsync("/t/none.txt");

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        var html = await response.Content.ReadAsStringAsync();
        Assert.Contains("<title>Request Failed - DORLERIA</title>", html);
        // The body is the server's HTML error page, which carries the error code alongside the 404
        // status.
        Assert.Contains("E4330-02", html);
    }
}
