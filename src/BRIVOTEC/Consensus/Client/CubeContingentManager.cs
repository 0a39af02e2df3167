/*
 * Keeps one process-wide registry of contingent entries, keyed by normalized lower-case name, and
 * hands out entries, clients and viewers from it. Each public entry point first normalizes the
 * name: legal host names are kept, anything else is resolved through CubeRepositoryFinder. It then
 * looks up the entry, or creates and stores it, under a lock. Client requests and enumeration
 * first wait for a one-time scan of the manifest cache directory, which registers an entry per
 * valid XML file name and awaits their manifests. URIs with the "cuty" scheme reach GetClient
 * through the registered driver factory, and Cleanup drops every entry.
 */
using Common;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Consensus.Client.Operations.Single;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Contingent;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using DRATAVEL;
using DRATAVEL.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace BRIVOTEC.Consensus.Client
{
    public class CubeContingentManager
        {
            /// <summary>
            /// Lazy built from a factory delegate runs that factory at most once even under
            /// concurrent first access, so all callers share one manager.
            /// </summary>
            private static readonly System.Lazy<CubeContingentManager> _instance = new System.Lazy<CubeContingentManager>(ValidateInstance);
            /// <summary>
            /// Keys are normalized names; the dictionary also serves as the lock object for every
            /// read and write of the registry.
            /// </summary>
            private readonly Dictionary<string, CubeContingentEntry> _contingents;
            public static CubeContingentManager Instance => _instance.Value;

            public string ClientNetworkName { get; set; }

            private static BRIVOTEC.Contingent.ContingentManifestCache CMC => BRIVOTEC.Contingent.ContingentManifestCache.Instance;
            public X509Certificate2 DefaultCredential { get; set; }

            /// <summary>
            /// The task is created on the first read of WasCacheLoaded and then reused, so the
            /// directory is scanned once; if the scan throws, the task stays faulted and every
            /// later await rethrows.
            /// </summary>
            private readonly System.Lazy<Task<bool>> _wascacheloaded;
            public Task<bool> WasCacheLoaded => _wascacheloaded.Value;

            public bool EnableSimulator { set; get; }

            private CubeContingentManager()
        {
            _contingents = new Dictionary<string, CubeContingentEntry>();
            _wascacheloaded = new Lazy<Task<bool>>(ValidateWasCacheLoaded);
        }

            public override string ToString() => GetType().Name;

            /// <summary>
            /// The message is prefixed with the class name from ToString, left-aligned and padded
            /// to 30 characters.
            /// </summary>
            private void Trace(bool condition, string message)
            {
                if (condition)
                    Log.CreateDebug()
                        .WithHeader($"[{this,-30}] {message}")
                        .Submit();
            }

            private void Warning(bool condition, string message)
            {
                if (condition)
                    Log.Create(LogSeverity.warning)
                        .WithHeader($"[{this,-30}] {message}")
                        .Submit();
            }

            private static CubeContingentManager ValidateInstance()
            {
                return new CubeContingentManager();
            }

            private async Task<bool> ValidateWasCacheLoaded()
            {
                await LoadContingentCache();
                return true;
            }

            /// <summary>
            /// Unlike GetClient, this neither checks the name against the cache rules nor waits for
            /// the cache scan.
            /// </summary>
            public IContingentEntry OpenContingent(string contingent)
            {
                contingent = NormalizeContingentName(contingent);
                return GetEntry(contingent, createif: true);
            }

            public void JoinNetwork(string contingent, INetworkAdapter adapter, params string[] endpoints)
            {
                contingent = NormalizeContingentName(contingent);
                var entry = GetEntry(contingent, createif: true);
                entry.Bind(adapter, endpoints);
            }

            public async Task<IBRIRORIOClient> GetClient(string contingent, X509Certificate2 credential)
            {
                contingent = NormalizeContingentName(contingent);

                // Checked after normalization, because a resolved repository host name may still
                // break the contingent naming rules.
                if (!ContingentManifestCache.IsValidContingentName(contingent))
                    throw new ArgumentException("E5240-02: contingent name invalid.");

                // Ensures entries from the cache directory are registered before this lookup runs.
                await WasCacheLoaded;

                var entry = GetEntry(contingent, createif: true);
                if (entry != null)
                {
                    return await entry.GetClient(credential);
                }
                else
                    throw new ApplicationException($"E4762-27: CUBE contingent {contingent.Quote()} was not found.");
            }

            public IContingentViewer GetViewer(string contingent)
            {
                contingent = NormalizeContingentName(contingent);
                return GetEntry(contingent, createif: true).Viewer;
            }

            public async Task<IContingentEntry[]> GetContingents()
            {
                await WasCacheLoaded;
                IContingentEntry[] result;
                lock (_contingents)
                {
                    // A snapshot array is taken under the lock so callers can iterate it while
                    // other threads add entries.
                    var arr = _contingents.Values.ToArray();
                    result = arr;
                }
                return result;
            }

            public void Cleanup()
            {
                // The lock sits inside the using block, so the context's own Dispose runs only
                // after the lock is released and the map is already empty.
                using (var discarded = new DisposalContext(includeinterface: true))
                lock (_contingents)
                    {
                        discarded.AddDisposal(_contingents.Values);
                        _contingents.Clear();
                    }
            }

            public static void RegisterDriver()
            {
                DRATAVELFactory.RegisterFactory("cuty", CreateDriver);
            }

            /// <summary>
            /// Example: "cuty:alpha?x=1" splits on ':' and '?' into "cuty", "alpha", "x=1", and
            /// skipping one gives "alpha". A URI with neither separator yields null, which
            /// normalization rejects with an ArgumentException.
            /// </summary>
            private static IBRIRORIOClient CreateDriver(Uri uri, object credential)
            {
                var name = uri.ToString()
                    .Split(new[] { ':', '?' })
                    .Skip(1)
                    .FirstOrDefault();

                // Blocks on the async lookup, so failures arrive wrapped in an AggregateException.
                return Instance.GetClient(name, (X509Certificate2)credential).Result;
            }

            private string NormalizeContingentName(string argument)
            {
                // Null, empty or whitespace-only input is rejected before any lookup.
                if (string.IsNullOrWhiteSpace(argument))
                    throw new ArgumentException("E4784-22: contingent argument malformed.");

                string contingent;
                // simplest case: this is a legal host name already
                if (NameValidation.ValidateHostName(argument))
                    contingent = argument;
                else
                // see if this is a repository host:name:port triple, or a path
                    contingent = CubeRepositoryFinder.GetHostName(argument);

                contingent = contingent.ToLower(); // names can never have capitals, no need for runtime checking
                return contingent;
            }

            private CubeContingentEntry GetEntry(string contingent, bool createif)
            {
                CubeContingentEntry contingentEntry;
                lock (_contingents)
                {
                    // The non-short-circuit & makes TryGetValue run even when createif is false,
                    // so contingentEntry is always assigned. A new entry is created only if the
                    // name is missing and createif is set; otherwise a missing name returns null.
                    if (!_contingents.TryGetValue(contingent, out contingentEntry) & createif)
                    {
                        contingentEntry = new CubeContingentEntry(this, contingent);
                        _contingents.Add(contingent, contingentEntry);
                    }
                }
                return contingentEntry;
            }

            private async Task LoadContingentCache(string searchpath = null)
            {
                // A null argument falls back to the cache's default search path.
                searchpath = searchpath ?? BRIVOTEC.Contingent.ContingentManifestCache.DefaultSearchPath;
                var contingents = new List<CubeContingentEntry>();
                if (System.IO.Directory.Exists(searchpath))
                {
                    Trace(true, $"M4778-02: loading cache {searchpath.Quote()} ...");
                    var filelist = System.IO.Directory.GetFiles(searchpath, "*.xml");
                    foreach(var file in filelist)
                    {
                        var name = System.IO.Path.GetFileNameWithoutExtension(file);
                        name = name.ToLower(); // names can never have capitals, no need for runtime checking
                        // Files whose lowered names fail validation are skipped without a log; two
                        // files that differ only in case map to the same entry.
                        if (BRIVOTEC.Contingent.ContingentManifestCache.IsValidContingentName(name))
                            contingents.Add(GetEntry(name, createif: true));
                    }
                    Trace(true, $"M4778-02: loading manifests ...");
                    // Waits for every registered entry's Manifest task, so a single faulting
                    // manifest faults the whole load.
                    await Task.WhenAll(contingents.Select(e => e.Manifest));
                }
                else
                    Warning(true, "W4778-03: CUBE contingent cache directory not available.");
            }
        
}
}
