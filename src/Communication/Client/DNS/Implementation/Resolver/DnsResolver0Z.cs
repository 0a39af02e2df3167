using System;
using System.Collections.Generic;

using Communication.Interfaces;
using Communication.Interfaces.DNS;

namespace Communication.Client.DNS.Implementation.Resolver;

/// <summary>
/// Last layer: answers the IDnsResolver queries through Transact, and carries a queued
/// TransactEvent through cache, send and receive.
/// </summary>
public abstract class DnsResolver0Z : DnsResolver04Network, IDnsResolver
{
    private readonly DnsClientMethods _methods;

    public DnsResolver0Z()
    {
        _methods = new DnsClientMethods(Transact);

        this.AddHandler<TransactEvent>(ProcessTransact);

        // Connect queues the event that moves the resolver on to Available.
        SetState(new Connect());
    }

    /// <summary>
    /// Sends the request and returns the response; blocks until it arrives or fails.
    /// </summary>
    public abstract DnsResponse Transact(DnsRequest request);

    public IEnumerable<Object> GetHostAddresses(String hostname) => _methods.GetHostAddresses(hostname);

    public IEnumerable<String> GetMailExchangerNames(String dnsdomain) => _methods.GetMailExchangerNames(dnsdomain);

    public IEnumerable<DnsServiceRecord> GetServiceRecords(String domain, String servicename, String protocol) => _methods.GetServiceRecords(domain, servicename, protocol);

    /// <summary>
    /// First the cache (once), then the network; a transfer retried by OnTransferError comes back
    /// here and goes to the network again.
    /// </summary>
    private void ProcessTransact(TransactEvent e)
    {
        if (!e.WasCacheLookupPerformed)
        {
            DispatchToCache(e);
        }
        else if (e.Response != null)
        {
            e.Complete();
        }
        else
        {
            this.QueueEvent(new SendRequestEvent(e));
        }
    }

    /// <summary>
    /// A response from the network goes into the cache before its caller is completed.
    /// </summary>
    protected override void OnTransferSuccess(TransactEvent trigger)
    {
        base.OnTransferSuccess(trigger);

        AddToCache(trigger.Response);
    }
}
