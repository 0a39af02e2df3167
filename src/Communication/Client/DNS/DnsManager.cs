using Common;
using Communication.Diagnostics;
using Communication.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Communication.Client.DNS
{
    /// <summary>
    /// Keeps the extensions type referenced so its assembly is loaded together with this class.
    /// </summary>
    [IncludeType(typeof(DnsResolverExtensions))] // assure static Client assembly is loaded
    public static class DnsManager
    {
        private static readonly Object _syncroot = new Object();
        public const Int32 DefaultPort = 53;
        /// <summary>
        /// Replaced wholesale by SetupResolver; readers always take whatever instance is current at
        /// the time.
        /// </summary>
        private static Lazy<IDnsResolver> _dnsresolver;
        private static Boolean _forcedefault;

        public static IDnsResolver DefaultResolver
        {
            get
            {
                return _dnsresolver.Value;
            }
        }

        public static IDnsServerEntry ActiveEntry
        {
            get
            {
                return Selector.ActiveEntry;
            }
        }

        public static Boolean ForcePlatformResolver
        {
            get
            {
                return _forcedefault;
            }
            set
            {
                SetForceDefault(value);
            }
        }

        private static DnsServerSelector Selector
        {
            get;
        }
        
        public static IEnumerable<IPEndPoint> ServerEndPoints
        {
            get
            {
                return Selector.Entries.Select(e => e.EndPoint);
            }
        }

        public static IEnumerable<IDnsServerEntry> ServerEntries
        {
            get
            {
                return Selector.Entries;
            }
        }

        public static Boolean UseDefaultResolver
        {
            get
            {
                // The platform resolver is used either when forced or when no configured DNS
                // server is available.
                return _forcedefault || !Selector.HasActive;
            }
        }

        public static Boolean UseStandaloneResolver
        {
            get
            {
                return !UseDefaultResolver;
            }
        }

        static DnsManager()
        {
            // ensure reference for synchronization locks
            _syncroot = new Object();
            // initialize, also referenced explicitly
            Selector = new DnsServerSelector();
            // (re-)setup the dynamic resolver on changes to configuration
            SetupResolver();
        }

        private static Boolean Verbose
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(DnsManagerTraceFlag));
            }
        }

        private static void Trace(String message)
        {
            if(Verbose)
            {
                Log.CreateDebug().
                    WithHeader(message).
                    Submit();
            }
        }

        private static void SetupResolver()
        {
            // NOTE HFM settings require explicit reload of resolver
            lock(_syncroot)
            {
                // An instance is only replaced once its value has been created; an unused one
                // already picks up the new settings when first read.
                if(_dnsresolver == null || _dnsresolver.IsValueCreated)
                {
                    // DNS cache does not consider TTL of resolved entries
                    //     set-up object factory provided resolver if redundant mode enabled
                    //     keep using the default resolver instance (initial get will be invoked once)
                    _dnsresolver = new Lazy<IDnsResolver>(CreateDefaultResolver);
                }
            }
        }

        public static void AddServerAddress(IPEndPoint endpoint, Int32 priority, Object origin)
        {
            // A port of 0 stands for the standard DNS port 53.
            if(endpoint.Port == 0)
            {
                endpoint = new IPEndPoint(endpoint.Address, DefaultPort);
            }
            // The resolver is only rebuilt when the address, priority or origin set actually
            // changed.
            if(Selector.AddEntry(endpoint, priority, origin))
            {
                Log.Network("M2942-06: added DNS endpoint {0} priority {1}.",
                    endpoint, priority);
                // reload standalone resolver with new configuration           
                SetupResolver();
            }
        }

        public static Boolean GetServerAvailability(IPEndPoint ep)
        {
            return true;
        }

        private static IDnsResolver CreateDefaultResolver()
        {
            IDnsResolver resolver;
            
            // A redundant resolver is chosen only when a configured server is available and the
            // platform resolver is not forced.
            if(!_forcedefault && ActiveEntry != null)
            {
                resolver = ObjectFactory.CreateInstance<IDnsResolverFactory>().CreateRedundantResolver();
            }
            else
            {
                resolver = CreateResolver(null);
            }
            Log.Create(LogSeverity.network).
                WithHeader("M3172-09: using DNS resolver [" + resolver + "].").
                Submit();
            return resolver;
        }

        // NOTE: DNSServerList configuration option may be used to specify preferred DNS endpoint(s)
        // subsequent (redundant) DNS requests should apply LDAP's recommendation on DNS retry and fallback logic
        // https://docs.microsoft.com/en-us/windows/win32/ad/dns-operation
        private static IDnsResolver CreateResolver(IDnsServerEntry entry)
        {
            IDnsResolver result;
            IPEndPoint address;
            
            address = entry != null ? entry.EndPoint : null;
            result = ObjectFactory.CreateInstance<IDnsResolverFactory>().CreateResolver();
            // Only resolvers that accept settings get the endpoint; the address is cleared
            // otherwise so the log shows "default".
            if(address != null && result is IDnsResolverSettings)
            {
                result = result.WithServerEndPoint(address);
            }
            else
            {
                // NOTE: for example, DefaultDnsResolver does not accept preferred DNS server IP
                // however, we need to make sure the correct network adapter is used
                // so some kind of API is needed to accomplish the selection
                address = null;
            }
            Log.CreateDebug().
                WithSeverity(Verbose ? LogSeverity.information : LogSeverity.network).
                WithHeader("M2614-33: using DNS resolver [{0}] on {1}.", result, address != null ? address.ToString() : "default").
                Submit();
            return result;
        }

        private static void SetForceDefault(Boolean value)
        {
            lock(_syncroot)
            {
                // Rebuilding only on a real change avoids discarding a resolver that is already in
                // use.
                if(_forcedefault != value)
                {
                    _forcedefault = value;
                    SetupResolver();
                }
            }
        }
    }
}
