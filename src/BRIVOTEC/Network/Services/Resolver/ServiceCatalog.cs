/*
 * Keeps an in-memory resolver catalog in three dictionaries: service names map to sets of service
 * addresses, service addresses map to ServiceEntry records holding adapters and expiry, and
 * adapter addresses map to AdapterEntry records holding physical endpoint strings. Write validates
 * the name, then either merges a publication into all three maps or removes service entries for a
 * revocation, and returns the Initial-state adapter entries as forward targets. Read joins a
 * name's routable service addresses with their stored adapter bindings and yields descriptors
 * whose origin is the local address. Each map is reached through a find-or-create helper that
 * locks that map.
 */
using Common;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical.Elements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BRIVOTEC.Network.Services.Resolver
{
    internal class ServiceCatalog : IServiceCatalog
    {
        /// <summary>
        /// Service name to the NameEntry listing the service addresses published under that name.
        /// </summary>
        private readonly Dictionary<string, NameEntry> _names;

        /// <summary>
        /// Service address to its ServiceEntry; several names can point at one entry, so removing
        /// it here hides it from every name.
        /// </summary>
        private readonly Dictionary<NetworkAddress, ServiceEntry> _services;

        /// <summary>
        /// Adapter address to its accumulated physical endpoints, shared by every service bound
        /// through that adapter.
        /// </summary>
        private readonly Dictionary<NetworkAddress, AdapterEntry> _adapters;

        //

        public static readonly Regex ServiceNameValidator = new Regex(@"^[a-z0-9\.\:\-_]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        //

        public ServiceCatalog(INetworkAdapter adapter)
        {
            Adapter = adapter ?? throw new ArgumentNullException();

            _names = new Dictionary<string, NameEntry>();

            _services = new Dictionary<NetworkAddress, ServiceEntry>();

            _adapters = new Dictionary<NetworkAddress, AdapterEntry>();
        }

        //  Properties:

        public INetworkAdapter Adapter { get; }

        /// <summary>
        /// Only used to tag ToString output, and so the trace headers.
        /// </summary>
        public object Label { get; set; }

        public NetworkAddress LocalAddress => Adapter.LocalAddress;

        public IEnumerable<string> Names => _names.Keys;

        /// <summary>
        /// Read on each call, so tracing can be turned on or off at run time.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(ServiceCatalogTraceFlag));

        //  Object overrides:

        public override string ToString()
        {
            return GetType().Name + (Label == null ? "" : "(" + Label + ")");
        }

        /// <summary>
        /// The message is built by the caller even when tracing is off; only the log submission is
        /// skipped.
        /// </summary>
        protected void Trace(string message, params object[] data)
        {
            if (Verbose)
            {
                Log.Create(LogSeverity.network).WithHeader(
                    "[{0,-30}] {1}", this, message
                ).WithData(data).Submit();
            }
        }

        /// <summary>
        /// For a publication, each endpoint descriptor is merged into the catalog and the result is
        /// modified when a new adapter, endpoint string, expiry extension or name link appeared.
        /// For a revocation, each named service entry is removed outright. In both cases the
        /// service's adapter entries in Initial state are collected as forwards.
        /// </summary>
        public CatalogResult Write(ServiceResolverElement element)
        {
            NameEntry nameEntry;

            CatalogResult result;

            ServiceEntry se;

            //

            string serviceName = ValidateServiceName(element.ServiceName);

            // Any action other than Publication takes the removal path.
            bool insert = element.Action == ServiceResolverAction.Publication;

            bool updated = false;

            result = new CatalogResult
            {
                Forwards = new List<ServiceAdapterEntry>()
            };

            // The name entry is created even for a revocation, so revoking an unknown name leaves
            // an empty name behind.
            nameEntry = GetNameEntry(serviceName, create: true);

            foreach (var endpoint in element.Endpoints ?? Enumerable.Empty<ServiceEndpointDescriptor>())
            {
                if (insert)
                {
                    // Created on first publication; later publications of the same address merge
                    // into the existing entry.
                    se = GetServiceEntry(endpoint.ServiceAddress, create: true);

                    foreach (var adapterData in endpoint.Bindings)
                    {
                        // Physical endpoints are merged per adapter address, so two services on
                        // one adapter share one endpoint set.
                        updated |= GetAdapterEntry(adapterData.AdapterAddress, create: true).Apply(adapterData);
                        // Links the adapter to the service with the descriptor's expiry; MinValue
                        // expiry falls back to the default lifetime.
                        updated |= se.AddAdapter(adapterData.AdapterAddress, endpoint.ExpirationTime);
                    }

                    updated |= nameEntry.AddService(se.ServiceAddress);

                    // Gathered after all bindings are added, so adapters new in this call are
                    // included.
                    result.Forwards.AddRange(se.GetAdapterEntries(ServiceAdapterState.Initial));

                    Trace("M4029-06: INSERT " + serviceName + " -> " + endpoint.ServiceAddress + " via " + endpoint.Bindings.Select(u => u.AdapterAddress + ": " + u.PhysicalEndpoints.ToSeparatorList()).ToSeparatorList(), Log.GetStackTrace());
                }
                else
                {
                    se = GetServiceEntry(endpoint.ServiceAddress, create: false);

                    if (se != null)
                    {
                        // Drops the whole service entry with all its adapters, but adapter
                        // endpoint sets in _adapters stay.
                        _services.Remove(endpoint.ServiceAddress);

                        result.Forwards.AddRange(se.GetAdapterEntries(ServiceAdapterState.Initial));
                    }

                    // Unlinks the address from this name only; other names still list it but Read
                    // skips it once its entry is gone.
                    nameEntry.RemoveService(endpoint.ServiceAddress);

                    Trace("U4051-10: DELETE " + serviceName + " -> " + endpoint.ServiceAddress);
                }
            }

            result.Modified = updated;

            return result;
        }

        /// <summary>
        /// Yields lazily as an iterator, so the catalog is read while the caller enumerates, not
        /// when Read is called. A null name makes the dictionary lookup throw when enumeration
        /// starts.
        /// </summary>
        public IEnumerable<ServiceEndpointDescriptor> Read(string sname)
        {
            NameEntry nameEntry = GetNameEntry(sname, create: false);

            if (nameEntry != null)
            {
                // Service addresses the adapter reports no route to are left out of the result.
                foreach (var sa in nameEntry.ServiceAddresses
                    .Where(e => Adapter.IsRouteAvailable(e)))
                {
                    ServiceEntry se = GetServiceEntry(sa, create: false);

                    if (se != null)
                    {
                        var adapters = new List<AdapterData>();

                        foreach (var aa in se.AdapterAddresses)
                        {
                            var ae = GetAdapterEntry(aa, false);

                            if (ae != null)
                            {
                                adapters.Add(ae.GetBinding());
                            }
                        }

                        // A service whose adapters have no AdapterEntry is logged and left out
                        // rather than returned with no bindings.
                        if (0 < adapters.Count)
                        {
                            var sd = new ServiceEndpointDescriptor
                            {
                                ServiceAddress = sa,
                                ExpirationTime = se.ExpirationTime,
                                Origin = LocalAddress,
                                Bindings = adapters,
                            };

                            yield return sd;
                        } 
                        else
                        { 
                            Common.Log.Restraint("R4852-15: no bindings!");
                        }
                    }
                }
            }
        }

        private AdapterEntry GetAdapterEntry(NetworkAddress address, bool create)
        {
            AdapterEntry rc;

            //

            lock (_adapters)
            {
                // TryGetValue runs first either way; when it misses and create is false, rc stays
                // null and is returned as such.
                if (!_adapters.TryGetValue(address, out rc) & create)
                {
                    rc = new AdapterEntry(address);

                    _adapters.Add(address, rc);
                }
            }

            return rc;
        }

        private ServiceEntry GetServiceEntry(NetworkAddress address, bool create)
        {
            ServiceEntry rc;

            //

            lock (_services)
            {
                if (!_services.TryGetValue(address, out rc) & create)
                {
                    rc = new ServiceEntry(address);

                    _services.Add(address, rc);
                }
            }

            return rc;
        }

        private NameEntry GetNameEntry(string sname, bool create)
        {
            NameEntry rc;

            //

            lock (_names)
            {
                if (!_names.TryGetValue(sname, out rc) & create)
                {
                    rc = new NameEntry(sname);

                    _names.Add(sname, rc);
                }
            }

            return rc;
        }

        private string ValidateServiceName(string argument)
        {
            // Accepts only letters, digits, '.', ':', '-' and '_', ignoring case; "svc.a:1"
            // passes, "svc a" fails because of the space.
            if (string.IsNullOrWhiteSpace(argument) || !ServiceNameValidator.IsMatch(argument))
            {
                throw new ServiceNameException("E4050-03: service-name was missing or malformed.");
            }

            return argument;
        }
    }
}
