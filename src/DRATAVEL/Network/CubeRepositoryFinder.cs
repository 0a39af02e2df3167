/*
 * Turns a repository hostname or URI into at most one reachable service URI by trying candidate
 * endpoints in stages until one answers a status call. Resolve first tries the URI carried by the
 * argument and any given locations. Stage by stage it then adds SRV-derived endpoints, endpoints
 * from registered manifest providers, and a default HTTPS URL on port 4712, stopping after the
 * first stage that yields a connection. Each candidate is probed by TryConnect, which reads a
 * repository status and checks its owner against the hostname. Registered providers live in a
 * static set shared by all callers and guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

using DRATAVEL.Exceptions;

using DORLERIA;

using X509 = System.Security.Cryptography.X509Certificates;

using Common;
using Common.Collections;
using Communication.Interfaces;
using Communication.Client.DNS;
using Communication.Monitoring;
using DRATAVEL.Data;
using DRATAVEL.Security;

namespace DRATAVEL.Network
{
    /// <summary>
    /// The `CubeRepositoryFinder` locates CUBE repositories by name.
    /// </summary>
    /// <remarks>
    /// Given a repository name (or hostname), the repository finder creates a
    /// sequence of [service-URI] strings, by which callers may assume the
    /// repository is accessible using the CUBE86 protocol.
    /// </remarks>
    public static class CubeRepositoryFinder
    {
        /// <summary>
        /// Evaluated on every access, so a change to the class trace setting applies to the next
        /// message.
        /// </summary>
        static bool Verbose => ClassTrace.IsTraceEnabled(typeof(CubeRepositoryFinder));

        /// <summary>
        /// Shorthand that logs at debug severity, and only when condition holds.
        /// </summary>
        static void Trace(bool condition, string message, params object[] data)
        {
            if (condition) Trace(condition, LogSeverity.debug, message, data);
        }

        static void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition) Log.Create(severity)
                .WithHeader("[{0,-30}] {1}", nameof(CubeRepositoryFinder), message)
                .WithData(data).Submit();
        }

        /// <summary>
        /// Static and process-wide, so registrations persist across Resolve calls until Clear.
        /// Every access takes a lock on this set.
        /// </summary>
        static readonly OrderedSet<IManifestProvider> _providers = new OrderedSet<IManifestProvider>();

        /// <summary>
        /// Adds a CUBE manifest provider; the provider is called
        /// to locate repositories by name.
        /// </summary>
        /// <param name="provider">An implementation of `IManifestProvider`.</param>
        public static void RegisterManifestProvider(IManifestProvider provider)
        {
            lock (_providers)
            {
                // A provider already in the set is not added again and produces no trace.
                if (_providers.Add(provider))
                {
                    Trace(Verbose, $"M5265-14: using manifest provider [{(provider)}].");
                }
            }
        }

        public static void Clear()
        {
            lock (_providers) _providers.Clear();
        }

        /// <summary>
        /// Resolve's for loop visits stages in declaration order by incrementing the value, so
        /// reordering members changes lookup precedence. Initial does no lookup and only lets the
        /// caller-supplied endpoints be tried, and Final ends the loop.
        /// </summary>
        enum State
        {
            Initial, DnsServiceRecords,
            ManifestProviders, HttpsDefaultUrl,
            Final
        };

        /// <summary>
        /// Outcome of one probe. WasConnected becomes true only after the status has passed
        /// CheckRepositoryStatus.
        /// </summary>
        class ConnectionStatus
        {
            public bool WasConnected = false;
            public List<string> PromotedLocations;
        }

        /// <summary>
        /// Resolves the given argument into CUBE service-URIs using the following
        /// methods. Note: CUBE repository names are restricted to the same set
        /// of names used as host names.
        /// <list type="">
        /// <item><term>Manifest-provider</term><description>Calls the `IManifestProvider`
        /// for a hostname. The CUBE repository names are resolved to hostnames prior to
        /// the lookup.</description></item>
        /// <item><term>DNS-SRV.</term><description>Resolves the SRV records for
        /// service-name `_cube._tcp.`*`host.name`*, where *`host.name`* covers relative,
        /// FQ domain-name, or host-name."</description></item>
        /// <item><term>Http-URI</term><description>Constructs the default HTTPS URI,
        /// comprised of the given (or resolved) hostname as `https://`*`host.name`*`:4712/`.
        /// </description></item>
        /// </list>
        /// </summary>
        /// <param name="argument">Either a hostname or URI.</param>
        /// <param name="givenlocations">Possibly a collect of locations.</param>
        /// <returns>The service-URI sequence.</returns>
        public static async Task<string[]> Resolve(string argument, string[] givenlocations = null)
        {
            // endpoints is the queue of candidates still to try. result receives at most one URI,
            // because the inner loop breaks on the first success and the outer loop stops once
            // result is non-empty.
            OrderedSet<string> endpoints = new OrderedSet<string>();
            OrderedSet<string> result = new OrderedSet<string>();
            string hostname, epuri = null;
            State state = State.Initial;

            (hostname, epuri) = ValidateParameters(argument);
            // Only http, https and crrp arguments supply an endpoint directly. A bare hostname or
            // a cube: URI leaves epuri null.
            if (epuri != null) endpoints.Add(epuri);

            // Given locations beginning with cube: are dropped. The rest join the queue and are
            // probed during Initial, ahead of any looked-up endpoint.
            endpoints.AddRange(givenlocations?.Where(ShouldUseGivenLocation));

            for (state = State.Initial; state < State.Final && result.Count == 0; ++state)
            {
                try
                {
                    switch (state)
                    {
                        case State.DnsServiceRecords:
                            endpoints.AddRange(
                                (await LookupDnsServiceRecords(hostname))
                                .Select(NormalizeUri)); break;

                        case State.ManifestProviders:
                            endpoints.AddRange(await InquireManifestProviders(hostname)); break;

                        case State.HttpsDefaultUrl:
                            endpoints.Add("https://" + hostname + ":4712/"); break;
                    }

                    Trace(Verbose, $"M5166-05: repository {hostname.Quote()} lookup found {endpoints.Count} endpoint(s) in state {state} ... ", endpoints.ToSeparatorList("\n"));
                }
                catch (Exception e)
                {
                    // A failed lookup only logs. Endpoints queued earlier in this or previous
                    // stages are still probed below.
                    e = e.PruneToSignificant();
                    Trace(Verbose, LogSeverity.warning, $"W5264-15: repository {hostname.Quote()} lookup failed in state {state}: {e.Message}", e);
                }

                // Candidates are consumed from the front in insertion order. Those that fail are
                // discarded and not retried in later stages.
                while (0 < endpoints.Count)
                {
                    epuri = endpoints.RemoveFirst();
                    
                    var status = await TryConnect(epuri, hostname);
                    if (status.WasConnected) { result.Add(epuri); break; }
                }
            } // for

            // Failing to find the repository is reported as a warning and returns an empty array
            // instead of throwing.
            if (!result.Any())
            {
                Trace(true, LogSeverity.warning, $"W5166-05: repository {argument.Quote()} was not found.");
            }
            else
            {
                Trace(Verbose, LogSeverity.debug, $"W5166-55: repository {argument.Quote()} found {result.Count()} locations: {result.ToSeparatorList()}");
            }

            return result.ToArray();
        }

        /// <summary>
        /// Never throws. Any failure, including a missing repository status or a rejected owner
        /// check, is reported to CommunicationMonitor and returns a status with WasConnected false.
        /// </summary>
        static async Task<ConnectionStatus> TryConnect(string epuri, string hostname)
        {
            var result = new ConnectionStatus();

            try
            {
                var cc = DRATAVELFactory.GetClient(epuri);

                var sr = await cc.Status();
                // Only the first RepositoryStatus item in the status response is used.
                var rs = sr.Items.OfType<RepositoryStatus>().FirstOrDefault();

                if (rs != null)
                {
                    CheckRepositoryStatus(epuri, rs, hostname);

                    result.PromotedLocations = new List<string>() { rs.Location };
                    result.WasConnected = true;
                }
                else
                    throw new ApplicationException($"W5239-22: repository {hostname.Quote()} did not return a repository-status.");

                // The monitor's return value decides whether the success is traced.
                if (CommunicationMonitor.Report(
                    CommunicationMonitorEventCode.Success, "cube", epuri, null))
                {
                    Trace(Verbose, LogSeverity.success, $"M5166-20: repository {hostname.Quote()} connected via {epuri.Quote()}.");
                }
            }
            catch (Exception e)
            {
                e = e.PruneToSignificant();
                if (CommunicationMonitor.Report(CommunicationMonitorEventCode.ConnectionFailed, "cube", epuri, null, e))
                {
                    Trace(true, LogSeverity.warning, $"W5166-11: repository {epuri.Quote()} connect unsuccessful:", e);
                }
            }

            return result;
        }

        /// <summary>
        /// An owner mismatch is fatal only for Standard repositories; other kinds and endpoint host
        /// mismatches only log a warning.
        /// </summary>
        static void CheckRepositoryStatus(string epuri, RepositoryStatus rs, string hostname)
        {
            // Problems are collected so the endpoint host check and its warning still run before
            // the combined exception is thrown.
            List<Exception> problems = new List<Exception>();

            if (!MatchName(hostname, rs.Owner))
            {
                if (rs.Kind == RepositoryKind.Standard)
                    problems.Add(new CubeBindingException(
                        $"E5166-23: repository {epuri.Quote()} owner {rs.Owner.Quote()} does not match hostname {hostname.Quote()}."));
                else
                    Trace(true, LogSeverity.warning,
                        $"W5241-04: repository {epuri.Quote()} owner {rs.Owner.Quote()} accepted in distributed mode.");
            }

            if (!MatchName(GetHostName(epuri), GetHostName(rs.Location)))
                Trace(true, LogSeverity.warning,
                    $"W5166-24: repository {epuri.Quote()} endpoint hostname mismatch: ({epuri}, {rs.Location}).");

            if (0 < problems.Count) throw problems.CombineToOne();
        }

        static bool ShouldUseGivenLocation(string argument)
            => !argument.StartsWith("cube:");

        static bool MatchName(string expect, string argument)
            => RepositoryNameValidator.MatchRepositoryOwnerName(expect, argument);

        /// <summary>
        /// The initial value of the resolver argument must be a hostname or URI.
        /// </summary>
        /// <param name="argument">Resolver argument.</param>
        static (string hostname, string epuri) ValidateParameters(string argument)
        {
            // A valid plain hostname takes precedence over URI parsing.
            string epuri = null, hn = null;

            if (NameValidation.ValidateHostName(argument))
            {
                hn = argument;
            }
            else if (Uri.TryCreate(argument, UriKind.Absolute, out Uri uri))
            {
                switch (uri.Scheme)
                {
                    case "http": case "https": case "crrp":
                        hn = uri.Host;
                        epuri = uri.ToString();
                        break;

                    // A cube: URI keeps only its hostname and supplies no endpoint, so candidates
                    // come from the lookup stages.
                    case "cube":
                        hn = GetHostName(uri.ToString());
                        break;

                    default:
                        throw new NotSupportedException(
                            $"E5166-03: CUBE resolver URI scheme {uri.Scheme.Quote()} was not supported.");
                }
            }
            else 
            {
                // This throws before any lookup and outside Resolve's try block, so it propagates
                // to the caller instead of producing an empty array.
                throw new ArgumentException($"E5166-01: expected hostname or URI.");
            }

            return (hn, epuri);
        }

        /// <summary>
        /// new Uri throws on a string that is not an absolute URI. Inside Resolve this surfaces
        /// during the DNS stage and is logged as a failed lookup.
        /// </summary>
        static string NormalizeUri(string argument)
            => new Uri(argument).ToString();

        /// <summary>
        /// Runs synchronously and returns an already completed task. It queries three SRV record
        /// sets under service cube, each ordered by descending Priority value. The cuty and crrp
        /// records are each folded into one URI listing every target:port as an escaped r
        /// parameter, while each https record becomes its own URI. The result order is cuty, crrp,
        /// then https.
        /// </summary>
        static Task<string[]> LookupDnsServiceRecords(string hostname)
        {
            ObjectFactory.CreateInstance<IDnsResolverFactory>(out var factory);
            var resolver = factory.CreateStandaloneResolver();
            OrderedSet<string> cube = new OrderedSet<string>();
            OrderedSet<string> cuty = new OrderedSet<string>();
            OrderedSet<string> result = new OrderedSet<string>();

            foreach (var s in resolver.GetServiceRecords(hostname, "cube", "cuty").OrderByDescending(s => s.Priority))
            {
                cuty.Add(s.Target + ":" + s.Port);
            }

            if (0 < cuty.Count)
            {
                string cuty_resolve = $"cuty:{hostname}";
                // Example: targets a.example:5000 and b.example:5001 for host repo.example give
                // cuty:repo.example?r=a.example%3A5000&r=b.example%3A5001, since EscapeDataString
                // encodes the colon.
                cuty_resolve += "?r=" + cuty.Select(r => Uri.EscapeDataString(r)).ToSeparatorList($"&r=");
                result.Add(cuty_resolve);
            }

            foreach (var s in resolver.GetServiceRecords(hostname, "cube", "crrp").OrderByDescending(s => s.Priority))
            {
                cube.Add(s.Target + ":" + s.Port);
            }

            if (0 < cube.Count)
            {
                result.Add($"crrp:{hostname}?r=" + cube.Select(r => Uri.EscapeDataString(r)).ToSeparatorList($"&r="));
            }

            foreach (var s in resolver.GetServiceRecords(hostname, "cube", "https").OrderByDescending(s => s.Priority))
            {
                result.Add("https://" + s.Target + ":" + s.Port);
            }

            return Task.FromResult(result.ToArray());
        }

        /// <summary>
        /// Throws UriFormatException when the string is not an absolute URI, and returns null for
        /// unknown schemes. For cube, crrp and cuty, the host is the text between the first colon
        /// and the next colon or question mark; for example, crrp:repo.example?r=x gives
        /// repo.example.
        /// </summary>
        public static string GetHostName(string suri)
        {
            var uri = new Uri(suri);
            return uri.Scheme switch {
                "http" or "https" => uri.Host,
                "cube" or "crrp" or "cuty" => suri.Split(':', '?').Skip(1).FirstOrDefault(), 
                _ => null
            };
        }

        static async Task<string[]> InquireManifestProviders(string hostname)
        {
            var result = new List<string>();

            IEnumerable<IManifestProvider> c;
            // Providers are copied under the lock so the awaits below run without holding it, and
            // concurrent registrations cannot change the list being iterated.
            lock (_providers) c = _providers.ToList();

            foreach (var provider in c)
            {
                // A failing provider is logged and skipped, and endpoints from the others are
                // still returned in the set's order.
                try { result.AddRange(await provider.ResolveEndpoints(hostname)); }
                catch (Exception e)
                {
                    Trace(true, LogSeverity.warning, $"W5265-15: manifest provider [{(provider)}] failed, ignored: {e.Message}", e);
                }
            }

            return result.ToArray();
        }
    }
}
