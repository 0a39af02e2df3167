/*
 * Tests of AdapterConsole4850 driven by command lines over adapters from LoopbackAdapters. Each
 * test opens an exclusive log context, adds a CaptureFollower to it, runs commands through
 * RunCommandLine and looks for text in the captured message headers. The tests expect true from
 * each command line and false from exit. They cover help, status, config, listing, tracing,
 * refused commands, published services, connections and a lookup behind a relay.
 */
using BRIVOTEC.Components;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Utilities;
using Common;
using Common.Logging;
using Xunit;

namespace core.tests.BRIVOTEC;

public class AdapterConsoleTests
{
    [Fact]
    public void CommandsPrintWhatTheAdapterHoldsAndAnUnknownCommandIsRefused()
    {
        using var net = new LoopbackAdapters();
        var adapter = net.Create("A");
        var ep = LoopbackAdapters.FreeEndpoint();
        adapter.Bind(ep);
        using var console = new AdapterConsole4850(adapter);
        var capture = new CaptureFollower();

        // Run counts the messages captured so far and joins only the headers that come after them,
        // so each assertion sees just the output of its own command; it also asserts that the
        // console stays open.
        string Run(string line)
        {
            var start = capture.Read().Count();
            Assert.True(console.RunCommandLine(line));
            return string.Join("\n", capture.Read(start).Select(m => m.Header));
        }

        // Run is called only inside this block, after the capture follower has been added to the
        // context.
        using (var context = LogContextFactory.CreateExclusiveContext(this))
        {
            context.AddFollower(capture);
            Assert.Contains("list, l, lu, lr, lc, ln, lm", Run("help"));
            Assert.Contains("Prints the adapter's address and its bindings", Run("help status"));
            Assert.Contains($"binding [local]     {adapter.LocalAddress} local  with 1 endpoint(s): tcp:{ep}", Run("status"));
            Assert.Contains(adapter.LocalAddress.NetworkName, Run("config"));
            Assert.Contains($"D5197-11: {adapter.LocalAddress}|", Run("list addresses"));
            Assert.Contains("Lists the collections named", Run("list"));

            // The trace command turns on the named flag in ClassTrace and trace -c turns it off;
            // the test checks the flag itself, not the printed output.
            Run("trace RelayStreamStateTraceFlag");
            Assert.True(ClassTrace.IsTraceEnabled(typeof(RelayStreamStateTraceFlag)));
            Run("trace -c RelayStreamStateTraceFlag");
            Assert.False(ClassTrace.IsTraceEnabled(typeof(RelayStreamStateTraceFlag)));

            // A bare bind gives a parsing error and an unknown command is refused by name, yet
            // both still return true, as Run asserts.
            Assert.Contains("E4850-08: command parsing error", Run("bind"));
            Assert.Contains("E4850-07: command 'nosuch' was not supported.", Run("nosuch"));
            // exit is the only line in these tests whose call returns false.
            Assert.False(console.RunCommandLine("exit"));
        }
    }

    [Fact]
    public void AnEmptyCommandLineDoesNothing()
    {
        using var net = new LoopbackAdapters();
        using var console = new AdapterConsole4850(net.Create("A"));
        // A line of spaces alone returns true, so the console stays open.
        Assert.True(console.RunCommandLine("  "));
    }

    /// <summary>
    /// Node adds nothing to UserNetworkNode but a constructor that passes the adapter on, which
    /// lets the tests create nodes that publish services.
    /// </summary>
    private class Node : UserNetworkNode
    {
        public Node(INetworkAdapter adapter) : base(adapter)
        {
        }
    }

    /// <summary>
    /// status and list connections print through the adapter's MI accessors.
    /// </summary>
    [Fact]
    public async Task StatusListsPublishedServicesAndListShowsTheConnections()
    {
        await using var net = new LoopbackAdapters();
        var a = net.Create("A");
        var b = net.Create("B");
        LoopbackAdapters.Connect(a, b);
        await net.Add(new Node(a)).ServicePublishAsync("console-service");
        using var console = new AdapterConsole4850(a);
        var capture = new CaptureFollower();

        using (var context = LogContextFactory.CreateExclusiveContext(this))
        {
            context.AddFollower(capture);
            console.RunCommandLine("status");
            console.RunCommandLine("lc");
        }

        var text = string.Join("\n", capture.Read().Select(m => m.Header));
        Assert.Contains("D4852-04: console-service", text);
        // A and B are connected, so lc prints B's connection as a row: B's printable address
        // padded to 12 characters, then * and in.
        Assert.Contains($"|{b.LocalAddress.ToPrintableString(),-12}|*|in", text);
    }
    /// <summary>
    /// lookup through a relay: the service's adapter listens nowhere, so its binding comes back
    /// without physical endpoints, beside the relay's.
    /// </summary>
    [Fact]
    public async Task LookupPrintsTheBindingsOfAServiceBehindARelay()
    {
        await using var net = new LoopbackAdapters();
        var relay = net.Create("R");
        var server = net.Create("S");
        var client = net.Create("C");
        LoopbackAdapters.Connect(relay, server);
        // The relay's ACL gets a write entry for the server's public key only, before the server
        // publishes; the client gets no entry.
        relay.ACL.AddEntry(global::BRIVOTEC.Security.CredentialSelectorFactory.CreateSelector(server.LocalAddress.PublicKey), "write");
        LoopbackAdapters.Connect(relay, client);
        var service = net.Add(new Node(server));
        await service.ServicePublishAsync("relayed-service");
        using var console = new AdapterConsole4850(client);
        var capture = new CaptureFollower();

        using (var context = LogContextFactory.CreateExclusiveContext(this))
        {
            context.AddFollower(capture);
            console.RunCommandLine("lookup relayed-service");
        }

        var text = string.Join("\n", capture.Read().Select(m => m.Header));
        // The server's binding is expected with no tcp endpoint after its address, because the
        // server does not listen.
        Assert.Contains($"D4851-11: relayed-service                {service.Address} {server.LocalAddress} ", text);
        // The relay's row shows the relay's address twice, followed by its loopback tcp endpoint.
        Assert.Contains($"{service.Address} {relay.LocalAddress} {relay.LocalAddress} tcp:127.0.0.1:", text);
    }
}
