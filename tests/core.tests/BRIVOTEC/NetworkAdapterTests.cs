/*
 * Tests adapters over loopback: a node on one adapter publishes a service name, and a node on
 * another looks it up and pings it. The lookup is refused when read is not granted, and it still
 * succeeds through a relay. Nodes are added to the LoopbackAdapters after their adapters, so its
 * reverse-order disposal disposes the nodes first.
 */
using BRIVOTEC.Components;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Security;
using Xunit;

namespace core.tests.BRIVOTEC;

public class NetworkAdapterTests
{
    /// <summary>
    /// A bare subclass, so the tests can use the base node's publish, lookup and ping.
    /// </summary>
    private class Node : UserNetworkNode
    {
        public Node(INetworkAdapter adapter) : base(adapter)
        {
        }
    }

    [Fact]
    public async Task AdaptersAuthenticateEachOtherAndCarryALookupAndAPing()
    {
        await using var net = new LoopbackAdapters();
        var a = net.Create("A");
        var b = net.Create("B");
        // Adapter a listens and publishes. Adapter b connects and is granted read on a.
        LoopbackAdapters.Connect(a, b);

        var service = net.Add(new Node(a));
        await service.ServicePublishAsync("ping-service");

        var client = net.Add(new Node(b));
        Assert.Equal(service.Address, await client.ServiceLookupAsync("ping-service"));
        // Throws unless the reply comes back with the text that was sent.
        client.ServicePing("hello over loopback");
    }

    [Fact]
    public async Task LookupFromAnAdapterWhoseCertificateIsNotGrantedIsRefused()
    {
        await using var net = new LoopbackAdapters();
        var a = net.Create("A");
        var c = net.Create("C");
        // Without read on the listener, c's lookups there are refused.
        LoopbackAdapters.Connect(a, c, grantread: false);

        var service = net.Add(new Node(a));
        await service.ServicePublishAsync("ping-service");

        var client = net.Add(new Node(c));
        var x = await Assert.ThrowsAsync<ServiceLookupException>(() => client.ServiceLookupAsync("ping-service"));
        // The lookup exception wraps the refusal, whose message contains "rejected".
        Assert.Contains("rejected", x.InnerException?.Message);
        // The refused request fails in its adapter and is answered there; its context is then closed.
        for (var i = 0; i < 50 && a.ActiveContexts.Any(); i++)
            await Task.Delay(100);
        Assert.Empty(a.ActiveContexts);
    }


    [Fact]
    public async Task AServicePublishedBehindARelayIsFoundThroughTheRelay()
    {
        await using var net = new LoopbackAdapters();
        var relay = net.Create("R");
        var server = net.Create("S");
        var client = net.Create("C");
        LoopbackAdapters.Connect(relay, server);
        // The server may write on the relay, which lets its publish land there. The client has
        // only read.
        relay.ACL.AddEntry(CredentialSelectorFactory.CreateSelector(server.LocalAddress.PublicKey), "write");
        // Each Connect binds a new free endpoint, so the relay listens on two ports.
        LoopbackAdapters.Connect(relay, client);

        var service = net.Add(new Node(server));
        await service.ServicePublishAsync("relayed-service");

        var node = net.Add(new Node(client));
        Assert.Equal(service.Address, await node.ServiceLookupAsync("relayed-service"));
        node.ServicePing("hello through the relay");
    }
}
