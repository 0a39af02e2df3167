/*
 * Represents a remote repository reached through one of several endpoint URIs and hands out
 * services from driver objects. A lazily built RepositorySelector picks the endpoint. Drivers are
 * cached per user name and driver class name. Each driver is created the first time its Instance
 * is read, using the endpoint selected at that moment and the caller's security context. A service
 * is obtained by casting the driver to IServiceProvider and asking it for the requested type.
 */
using Common;
using DORLERIA.Content;
using DORLERIA.Repositories.Abstract;
using DORLERIA.Repositories.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Exceptions;
using Security.Context;

namespace DORLERIA.Repositories
{
    internal class RemoteRepositoryEntry : RepositoryEntry
    {
        /// <summary>
        /// Keyed by "user|driver class name" and guarded by locking on the dictionary.
        /// </summary>
        private readonly Dictionary<string, DriverEntry> _drivercache;
        private Lazy<RepositorySelector> _selector;

        public override bool IsConnected => base.IsConnected;
        private RepositorySelector Selector => _selector.Value;

        public override string SelectedLocation => GetSelectedLocation();

        public RemoteRepositoryEntry(RepositoryManager manager, string uri, string[] epuris) : base(manager, uri)
        {
            _drivercache = new Dictionary<string, DriverEntry>();

            AddLocations(epuris);
            InvalidateSelector();
        }
        /// <summary>
        /// Replacing the Lazy discards any earlier selector, so the next Selector read builds a
        /// fresh one over the current locations.
        /// </summary>
        private void InvalidateSelector()
        {
            _selector = new Lazy<RepositorySelector>(() =>
            {
                return new RepositorySelector(this);
            });
        }
        private string GetSelectedLocation()
        {
            // A null selection means no endpoint could be chosen, and it becomes a
            // RepositoryNotFoundException.
            var x = Selector.SelectedLocation;

            return x ?? throw new RepositoryNotFoundException(
                    "E5165-04: " + "repository " + Location.Quote() + " no service endpoint found.");
        }

        public override void GetRepositoryService<T>(out T result, IRepositoryAccessContext rac)
        {
            // The driver must implement IServiceProvider, or the cast throws.
            var t = (IServiceProvider)GetDriverEntry(rac?.Security, typeof(T)).Instance;
            result = t.GetService<T>();
            Trace(Verbose, LogSeverity.information, $"M4913-03: DORLERIA repository {Location.Quote()} {typeof(T).Name} -> [{result?.ToString()}]");
        }

        private DriverEntry GetDriverEntry(ISecurityContext security, Type servicetype)
        {
            // A missing security context is cached under the user "anonymous", for example with
            // the key "anonymous|SomeDriver".
            var user = security?.UserName ?? "anonymous";

            string key;
            var x = user;
            var y = RepositoryDriverFactory.GetDriverClassName(servicetype);
            // The key uses the driver class name, not the service type, so service types mapping
            // to the same class share one entry, which keeps the service type from the first
            // request.
            key = new[] { x, y }.ToSeparatorList<string>("|");

            DriverEntry result;

            lock (_drivercache)
            {
                if (_drivercache.TryGetValue(key, out result) == false)
                {
                    // Only the cheap wrapper is created under the lock; the driver object itself
                    // is built later, when Instance is first read.
                    result = new DriverEntry(this, servicetype, security);
                    _drivercache.Add(key, result);
                }
            }

            return result;
        }

        public async override Task<RepositorySessionStatus> GetStatus(ISecurityContext security, params string[] actions)
        {
            GetRepositoryService<IRepositoryStatusInquiry>(out IRepositoryStatusInquiry service, security);

            return await service.GetStatus(actions);
        }

        /// <summary>
        /// Later requests build new entries and therefore new drivers; the removed drivers are not
        /// disposed here.
        /// </summary>
        public override void Clear()
        {
            lock (_drivercache)
            {
                _drivercache.Clear();
            }
        }

        private class DriverEntry
        {
            private readonly Lazy<object> _instance;
            public Type DriverType { get; }
            public object Instance { get { return _instance.Value; } }
            private RemoteRepositoryEntry Parent { get; }
            public ISecurityContext Security { get; }

            public DriverEntry(RemoteRepositoryEntry parent, Type type, ISecurityContext security)
            {
                DriverType = type;
                Security = security;
                Parent = parent;
                _instance = new Lazy<object>(ValidateInstance);
            }
            /// <summary>
            /// If no endpoint is selected, GetSelectedLocation throws, and Lazy rethrows that same
            /// exception on every later Instance read of this entry.
            /// </summary>
            private object ValidateInstance()
            {
                var dpc = new RepositoryDriverParameters();
                // The endpoint is read once, so this driver stays bound to it even if the
                // selection later changes.
                dpc.Location = Parent.SelectedLocation;
                dpc.Security = Security;

                return RepositoryDriverFactory.CreateDriverObject(DriverType, dpc);
            }
        }
    }
}
