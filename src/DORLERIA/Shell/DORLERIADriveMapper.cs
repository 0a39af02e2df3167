/*
 * Keeps process-wide registries of drive mapping providers, keyed by name, and of drive mappings,
 * keyed by mount point, both compared without regard to case. Two providers are registered when
 * the type is first used. CreateMapping returns the mapping already held for a mount point or
 * creates and stores one. Clear stops every mapping, waits for all of them and empties the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DORLERIA.Shell
{
    using Common;
    using DORLERIA.Drivers.DAV;
    using DORLERIA.Drivers.WinFSP;
    using Messages;
    using Shell.Data;
    using Shell.Mapping;

    public static class DORLERIADriveMapper
    {
        public static string DefaultProvider = "WebDAV";
        public static X509Certificate2 ServerCertificate;
        private static readonly Dictionary<string, IAONDriveMapping> _mappings;
        private static readonly Dictionary<string, IDriveMappingProvider> _providers;

        static DORLERIADriveMapper()
        {
            _mappings = new(StringComparer.InvariantCultureIgnoreCase);
            _providers = new(StringComparer.InvariantCultureIgnoreCase);

            RegisterDriver(new DAVMappingProviderFactory());
            RegisterDriver(new WinFSPMappingProvider());
        }

        public static void RegisterDriver(IDriveMappingProvider argument)
        {
            lock (_providers)
            {
                // Registering a name that already exists replaces the earlier provider.
                _providers[argument.Name] = argument;
            }
        }

        public static IAONDriveMapping CreateMapping(DriveMappingParameters p)
        {
            if (string.IsNullOrWhiteSpace(p.MountPoint))
            {
                throw new ArgumentException("E5264-08: missing host drive-letter or mount-point.");
            }

            var mapid = p.MountPoint.ToLower();

            IAONDriveMapping mapping;

            lock (_mappings)
            {
                // For an existing mount point the new parameters are ignored and the stored
                // mapping is returned, so X: and x: share one mapping.
                if (!_mappings.TryGetValue(mapid, out mapping))
                {
                    mapping = new DriveMapping(p);
                    _mappings.Add(mapid, mapping);
                }
            }

            return mapping;
        }

        public static void Clear()
        {
            var tasklist = new List<Task>();

            using (var dc = new DisposalContext(true))
            {
                lock (_mappings)
                {
                    foreach (var mapping in _mappings.Values)
                    {
                        tasklist.Add(mapping.Stop());
                        dc.AddDisposal(mapping);
                    }

                    // The registry is emptied while the lock is still held, and the wait happens
                    // outside the lock, so mappings created in the meantime are new ones.
                    _mappings.Clear();
                }

                // The disposal context is left only after every stop task has finished.
                Task.WaitAll(tasklist.ToArray());
            }
        }

        internal static IDriveMappingProvider GetProviderForWorkspace(IWorkspace workspace, string preferred = null)
        {
            // Without a preferred name, the current DefaultProvider is used, and the name is
            // matched ignoring case.
            var key = preferred ?? DefaultProvider;

            if (!_providers.TryGetValue(key, out var result)) throw new ApplicationException("E5263-11: drive mapping provider " + key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " not found.");

            return result;
        }
    }
}
