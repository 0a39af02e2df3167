/*
 * Tests the contingent viewer handler served over HTTP and the contingent manager's network join.
 * Both tests write a uniquely named manifest into the shared contingent cache folder and delete it
 * in a finally block. The first test serves the handler under /api/ on a free loopback port, then
 * checks the GET greeting and the JSON result of a contingent-listing POST. The second opens the
 * contingent through the manager and checks that joining binds the given adapter.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using BRIVOTEC.Contingent;
using BRIVOTEC.Network.Sockets;
using Communication.Server.HTTP;
using ELNEVAN;
using ELNEVAN.Monitoring;
using Newtonsoft.Json.Linq;
using Xunit;

namespace core.tests.ELNEVAN;

public class ContingentViewerWebHandlerTests
{
    [Fact]
    public async Task MountedHandlerAnswersGetAndListsTheCachedContingentsAsJson()
    {
        // A manifest in the contingent cache, which the viewer's contingent manager loads.
        var name = "viewer" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".test";
        // CreateDirectory does nothing if the folder already exists, so tests sharing the cache
        // can each call it.
        Directory.CreateDirectory(ContingentManifestCache.DefaultSearchPath);
        var file = Path.Combine(ContingentManifestCache.DefaultSearchPath, name + ".xml");
        File.WriteAllText(file, $"<Contingent xmlns='urn:bralera.com:contingent:4776'><ContingentName>{name}</ContingentName>"
            + "<DisplayName>Viewer test</DisplayName><EndPoint>127.0.0.1:1</EndPoint></Contingent>");

        // Binding port 0 makes the OS choose a free port; it is read and the listener stopped so
        // the HTTP server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // As README's example mounts it.
        var server = new HttpServer { Address = IPAddress.Loopback, Port = port };
        server.AddHandlerMapping("/api/", new ContingentViewerWebHandler());
        server.Start();
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(20) };
            Assert.Equal("M4784-13: CUBE contingent viewer API ready.", await client.GetStringAsync("api/"));

            // The body names its request class in $type, and the result is then checked for the
            // same $type form.
            var response = await client.PostAsync("api/", new StringContent(
                "{ \"$type\": \"ELNEVAN.Monitoring.Data.ViewerRequest\", \"Action\": \"contingent-listing\" }"));
            Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType);
            var result = JObject.Parse(await response.Content.ReadAsStringAsync());

            Assert.Equal("QUASADEX.Commands.CommandResult", (string)result["$type"]);
            Assert.False((bool)result["HasErrors"]);
            // Items[0] describes the data set's columns and Items[1] holds its rows, which may
            // include manifests other tests left in the shared folder, so the row is picked by
            // this test's unique name.
            var descriptor = result["Items"][0];
            Assert.Equal("ContingentStatusResult", (string)descriptor["DataSetName"]);
            Assert.Equal(new[] { "Actions", "ContingentName", "IsSimulator", "IsRunning", "IsConnected" },
                descriptor["Columns"].Select(c => (string)c["Name"]));
            var row = Assert.Single(result["Items"][1]["Items"], r => (string)r["ContingentName"] == name);
            Assert.Equal("Viewer test", (string)row["DisplayName"]);
        }
        finally
        {
            server.Dispose();
            File.Delete(file);
        }
    }

    [Fact]
    public async Task JoiningWithoutEndpointsBindsTheGivenAdapter()
    {
        var name = "join" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".test";
        Directory.CreateDirectory(ContingentManifestCache.DefaultSearchPath);
        var file = Path.Combine(ContingentManifestCache.DefaultSearchPath, name + ".xml");
        // The manifest has no EndPoint element, which is the case this test covers.
        File.WriteAllText(file, $"<Contingent xmlns='urn:bralera.com:contingent:4776'><ContingentName>{name}</ContingentName></Contingent>");
        using var adapter = new InternetNetworkAdapter();
        try
        {
            var manager = new ELNEVANContingentManager();
            var entry = (ELNEVANContingentEntry)manager.OpenContingent(name);
            manager.JoinNetwork(name, adapter);
            // Assert.Same checks that the adapter the entry resolves to is the very instance
            // passed to JoinNetwork, not merely an equal one.
            Assert.Same(adapter, await entry.Adapter);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
