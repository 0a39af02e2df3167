/*
 * Resolves through the event machine against a server entry taken from DnsManager.ActiveEntry. The
 * entry is held in a Lazy that is rebuilt ten timer units after each acquisition and after every
 * transfer error. Transact queues a TransactEvent bound to the current entry and waits on it.
 * Success reports null to the entry and errors report the exception. After an error, the
 * transaction is retried on a freshly acquired entry while the retry count stays under
 * TransferRetryLimit.
 */
using System;
using System.Net;

using Communication.Client.DNS.Exceptions;
using Communication.Interfaces;
using Communication.Interfaces.DNS;
using Communication.Interfaces.DNS.Query;
using Communication.Client.DNS.Implementation.Resolver;
using Communication.Diagnostics;
using Common;
using Communication.Interfaces.DNS.Serialization;

namespace Communication.Client.DNS;

public class RedundantDnsResolver : DnsResolver0Z, IDnsResolver, IDnsResolverSettings, IDnsResolverIO
{
    /// <summary>
    /// Set by ResetCurrent in the constructor, so it is never null once construction ends.
    /// </summary>
    private Lazy<IDnsServerEntry?> _current = null!;

    public IPAddress ServerAddress
    {
        get => ServerEndPoint?.Address!;
        // Server selection comes from DnsManager, so these settings are read-only and setting them
        // throws.
        set => throw new NotSupportedException();
    }
    public int ServerPort
    {
        // Returns -1 when there is no current entry.
        get => ServerEndPoint?.Port ?? -1;
        set => throw new NotSupportedException();
    }

    protected IDnsServerEntry? Current => _current.Value;

    public int RetryLimit => TransferRetryLimit;

    protected override IPEndPoint? ServerEndPoint => Current?.EndPoint;

    public RedundantDnsResolver()
    {
        ResetCurrent();
        // Replacing the Lazy makes the next read of Current call AcquireCurrent again.
        this.AddHandler<DnsResolver00.ExpireEvent>(e => ResetCurrent());
    }

    public override string ToString() => GetType().Name;

    /// <summary>
    /// Resolves the query.
    /// </summary>
    public override DnsResponse Transact(DnsRequest request)
    {
        //
        // This needs to be synchronous even if it's awkward - obsolete interface.
        //
        var current = Current;

        if (current != null)
        {
            // Binds the transaction to the entry read above and waits on the queued event for its
            // response.
            var result = this.QueueEvent(new DnsResolver00.TransactEvent(request, current)).WaitAndValidate();
            return result.Response!;
        }
        
        throw new DnsConfigurationUnavailableException("E3176-05: DNS configuration unavailable.");
    }

    void ResetCurrent()
    {
        _current = new Lazy<IDnsServerEntry?>(AcquireCurrent);
    }

    private IDnsServerEntry? AcquireCurrent()
    {
        // Armed each time a new entry is acquired, so the entry is reconsidered 10 timer units
        // later even when no error occurs.
        Timers.SetTimeout("expire-current", 10, () => this.QueueEvent(new DnsResolver00.ExpireEvent()));

        return DnsManager.ActiveEntry;
    }

    protected override void OnTransferSuccess(DnsResolver00.TransactEvent trigger)
    {
        base.OnTransferSuccess(trigger);
        Current?.Report(null);
    }

    protected override bool OnTransferError(DnsResolver00.TransactEvent trigger, Exception error)
    {
        trigger.Entry.Report(error);

        //
        // Always get a new trsnaction attempt on error - error can also mean the DNS server expired.
        //
        ResetCurrent();

        // Post-increment: with a limit of 3, failures at Retry 0, 1 and 2 are retried, and the
        // failure at Retry 3 falls through. That allows at most four attempts in total.
        if (trigger.Retry++ < TransferRetryLimit)
        {
            // The reset above makes this call AcquireCurrent again, and the entry it returns may
            // be the same server.
            var next = Current;

            if (next != null)
            {
                trigger.Entry = next;
                this.QueueEvent(trigger);

                return true;
            }
        }
        
        return base.OnTransferError(trigger, error);
    }
}
