using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

using Common;
using Communication.Client.DNS.Cache;
using Communication.Diagnostics;
using Communication.Interfaces;
using Communication.Interfaces.DNS;
using Communication.Interfaces.DNS.Query;
using Communication.Interfaces.DNS.Serialization;

namespace Communication.Client.DNS.Implementation.Resolver;

public abstract class DnsResolver02Cache : DnsResolver01State, IDnsResolverCache
{
    //=========================================================================
    // IDnsResolverCache
    //=========================================================================
    public IEnumerable<IDnsNameEntry> Entries => Cache.Entries;
    
    protected void AddToCache(DnsResponse? result)
    {
        if (result != null)
        {
            // A reply with no answers is cached as not-found under the first question name, for
            // its type and class, so repeated misses stay local.
            if (!result.Answers.Any())
            {
                var query = result.Questions.FirstOrDefault();

                if (query != null)
                {
                    Cache.AddEntry(query.Name, new DnsNotFoundItem(query.Type, query.Class));
                }
            }
            else
            {
                foreach (var rs in result.Answers)
                {
                    Cache.AddEntry(rs.Name, rs);
                }
            }
        }
    }

    /// <summary>
    /// Make a single attempt to satisfy the event from the cache.
    /// </summary>
    /// <param name="e"></param>
    protected void DispatchToCache(TransactEvent e)
    {
        var
            request = e.Request;

        try
        {
            // Only single-question requests are looked up; others go on with no response.
            if (CanBeCached(request, out var _))
            {
                TryStatisfyFromCache(request, out e.Response);
            }
        }
        finally
        {
            // Runs in finally so the event always moves on, even if the cache lookup throws.
            e.WasCacheLookupPerformed = true;

            //
            // Requeue, even if there is no response to prevent any delays when passing forward.
            //
            QueueEvent(e);
        }
    }

    /// <summary>
    /// Contract for service clients to
    /// ...consult resolver cache to determine if request can be satisfied.
    /// </summary>

    protected bool TryStatisfyFromCache(DnsRequest request, out DnsResponse? response)
    {
        List<DnsRecord>? results = null;
            
        response = null;

        if (CanBeCached(request, out var query))
        {
            // The cache is keyed by name only; type and class are filtered below.
            var cached = Cache.LookupEntry(query!.Name);

            //
            // Build results from matching resource records.
            //
            foreach (var r in
                    from entry in cached
                    where entry is DnsRecord
                    select entry as DnsRecord into r
                    where r!.Type == query!.Type && r.Class == query.Class
                    select r)
            {
                results ??= new List<DnsRecord>();

                results.Add(r!);
            }

            if (results != null)
            {
                response = new DnsResponse {
                    Questions = request.Questions,
                    Answers = results
                };
            }
            else if (cached.OfType<DnsNotFoundItem>().Any(n => n.Type == query!.Type && n.Class == query.Class))
            {
                //
                // NO data response.
                //
                response = new DnsResponse() { Questions = request.Questions };
            }
        }
        else
        {
            Warning($"W3198-01: DNS resolver [{this}] multiple questions were not cached.");
        }

        return response != null;
    }

    private bool CanBeCached(DnsRequest request, out Question? question)
    {
        // Exactly one question is required; zero or several give null and false.
        return (question = (request.Questions.Count() == 1) ? request.Questions.First() : null) != null;
    }
}
