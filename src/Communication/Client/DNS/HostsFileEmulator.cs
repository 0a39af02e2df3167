/*
 * Emulates a hosts file in memory. A name mapped by hand to addresses wins over everything else,
 * an IP literal is returned as is, and any other name goes to DnsManager's default resolver. The
 * wasmapped flag reports whether a manual mapping was used. TranslateURIHostName uses the result
 * to rewrite a URI's host to a concrete address, preferring IPv4. The name map is shared static
 * state guarded by locking on it.
 */
using Common;
using Communication.Diagnostics;
using Communication.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Communication.Client.DNS
{
    public static class HostsFileEmulator
    {
        /// <summary>
        /// Order matters: GetHostEntry creates an entry only for origins ranked above Unspecified.
        /// </summary>
        private enum EntryOrigin
        {
            Unspecified,
            Configuration,
            DNS,
            User,
        }

        /// <summary>
        /// A host's address set; adding the same address twice keeps one copy.
        /// </summary>
        private class HostFileEntry : HashSet<IPAddress>
        {
            public EntryOrigin Origin { get; }

            public HostFileEntry(EntryOrigin origin)
            {
                this.Origin = origin;
            }
        }

        /// <summary>
        /// Text forms of addresses already traced as translated, so each one is logged at most once
        /// per process.
        /// </summary>
        private static readonly HashSet<String> _translatedonce = new HashSet<String>();
        /// <summary>
        /// Keys compare case-insensitively, so "Server" and "server" share one entry.
        /// </summary>
        private static readonly Dictionary<String, HostFileEntry> _map = new Dictionary<String, HostFileEntry>(StringComparer.InvariantCultureIgnoreCase);
        
        private static Boolean Verbose
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(HostsFileEmulator));
            }
        }

        public static HostsFileResult GetEntry(String name)
        {
            Boolean wasmapped;            
            return new HostsFileResult()
            {
                HostName = name,
                AddressList = ResolveHostName(name, out wasmapped).ToArray(),
                WasMapped = wasmapped,
            };
        }

        /// <summary>
        /// Adds to any existing addresses for the name instead of replacing them, and creates the
        /// entry with origin User if it is missing.
        /// </summary>
        public static void SetHostAddress(String name, IPAddress address)
        {
            lock(_map)
            {
                GetHostEntry(name, EntryOrigin.User).Add(address);
            }
        }

        /// <summary>
        /// Drops the name together with all its addresses; returns false if the name was not
        /// mapped.
        /// </summary>
        public static Boolean RemoveHostAddress(String name)
        {
            lock(_map)
            {
                return _map.Remove(name);
            }
        }

        public static IEnumerable<IPAddress> ResolveHostName(String hostandport)
        {
            Boolean wasmapped;
            return ResolveHostName(hostandport, out wasmapped);
        }

        public static IEnumerable<IPAddress> ResolveHostName(String hostandport, out Boolean wasmapped)
        {
            String hostname; // without trailing port
            List<IPAddress> result; // matched IPv4, IPv6 or HOSTS entries
            IDnsResolver activedns = null;
            
            hostname = hostandport.Split(':').First();
            // wasmapped - did we apply a manual entry (true) or default dns / plain IP address (false) - we will use it to bypass proxy resolution
            result = new List<IPAddress>();

            lock(_map)
            {
                HostFileEntry entry;
                
                if(_map.TryGetValue(hostname, out entry))
                {
                    // Copied inside the lock, so later changes to the entry do not affect this
                    // result.
                    result.AddRange(entry);
                }
            }

            // now prefer manual entry, before DNS
            if(0 < result.Count)
            {
                // DNS is skipped entirely when a manual mapping exists, even if DNS would return
                // other addresses.
                wasmapped = true;
            }
            else
            {
                IPAddress[] addresses;
                
                if(IPAddress.TryParse(hostname, out var address))
                {
                    // don't call DNS if a valid IP address
                    wasmapped = false;
                    addresses = new IPAddress[] { address };
                }
                else
                {
                    activedns = DnsManager.DefaultResolver;
                    addresses = activedns.GetHostAddresses(hostname).OfType<IPAddress>().ToArray();
                    wasmapped = false; // IMPORTANT do not inhibit proxy detection on 'default' hosts file matching, ie. allow DNS/UDP origin chain
                }

                result.AddRange(addresses);
            }
            // Logging runs after the lock is released, so tracing does not hold up other lookups.
            if(Verbose)
            {
                if(0 < result.Count)
                {
                    Log.Create(LogSeverity.network).
                        WithHeader("M2938-06: HOSTS query " + hostname.Quote() + (activedns != null ? (" using [" + activedns + "]") : null) + " found " + result.Count + " items:").
                        WithData(result.ToSeparatorList()).
                        WithStackTrace().
                        Submit();
                }
                else
                {
                    Log.CreateWarning().
                        WithHeader("M2938-76: HOSTS query " + hostname.Quote() + " unresolved.").
                        WithStackTrace().
                        Submit();
                }
            }
            return result;
        }

        public static Uri TranslateURIHostName(Uri uri)
        {
            IEnumerable<IPAddress> addresses;
            Boolean wasmapped;

            // prefer IPv4 over IPv6 if available
            addresses = ResolveHostName(uri.Host, out wasmapped).OrderBy(GetAddressPriority);
            IPAddress first;
            
            // When no address is found, the URI is returned unchanged.
            if((first = addresses.FirstOrDefault()) != null)
            {
                // avoid multiple trace messages for the same translated address
                lock(_translatedonce)
                {
                    // Only manual mappings are logged, and each address at most once.
                    if(wasmapped && _translatedonce.Add(first.ToString()) && Verbose)
                    {
                        Log.Network("M2612-11: HFM translated {0} -> {1}.", uri.Host, first);
                    }
                }
                uri = UriConverter.TranslateUriHost(uri, first);
            }
            return uri;
        }
        
        /// <summary>
        /// The caller must hold the lock on _map. With the default origin, a missing name returns
        /// null rather than creating a new entry.
        /// </summary>
        private static HostFileEntry GetHostEntry(String name, EntryOrigin origin = EntryOrigin.Unspecified)
        {
            HostFileEntry entry;

            if (!_map.TryGetValue(name, out entry) && 0 < origin)
            {
                entry = new HostFileEntry(origin);
                _map.Add(name, entry);
            }
            return entry;
        }

        /// <summary>
        /// Returns 1 for IPv4 and 100 for anything else; only the relative order matters for
        /// sorting.
        /// </summary>
        private static Object GetAddressPriority(IPAddress ip)
        {
            Int32 result;
            
            result = 100;
            if(ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                result = 1; // IPv4 preferred
            }
            return result;
        }
    }
}
