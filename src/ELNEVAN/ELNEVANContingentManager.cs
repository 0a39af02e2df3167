using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Common;
using BRIVOTEC.Contingent;
using BRIVOTEC.Network;
using DRATAVEL;
using ELNEVAN.Monitoring.Abstract;

namespace ELNEVAN
{
    #region ELNEVANContingentManager
    /// <summary>
    /// Represents a manager for CUBE contingent entry objects.
    /// </summary>
    /// <remarks>
    /// This class provides access to the most common operations for dealing with CUBE
    /// contingent entry objects. Use this class to open a new contingent entry.
    /// </remarks>
    public class ELNEVANContingentManager
    {
        #region private ‑ fields
        
        private readonly Dictionary<string, ELNEVANContingentEntry> _contingents;
        /// <summary>
        /// Lazy&lt;T&gt; with the default mode builds the single instance in a thread-safe way on
        /// first access.
        /// </summary>
        private static readonly Lazy<ELNEVANContingentManager> _instance = new Lazy<ELNEVANContingentManager>(() => new ELNEVANContingentManager());
        /// <summary>
        /// The cache loads once. Every caller of WasCacheLoaded awaits the same task, so a failed
        /// load stays failed.
        /// </summary>
        private readonly Lazy<Task<bool>> _wascacheloaded;
        
        #endregion
        #region public ‑ properties
        
        /// <summary>
        /// Gets the singleton instance of this manager.
        /// </summary>
        
        public static ELNEVANContingentManager Instance => _instance.Value;
        
        #endregion
        #region private ‑ properties
        
        /// <summary>
        /// Returns the instance of the contingent manifest cache.
        /// </summary>
        
        private static ContingentManifestCache CMC
        {
            get
            {
                return ContingentManifestCache.Instance;
            }
        }
        
        #endregion

        /// <summary>
        /// Gets or sets the default security credential for all entries that will be created.
        /// </summary>
        /// <remarks>
        /// The manager instance will use this security credential by default for all entry 
        /// objects that are created.
        /// </remarks>
        
        public X509Certificate2 DefaultCredential { get; set; }
        
        /// <summary>
        /// Returns a task that indicates whether the cache has been loaded.
        /// </summary>
        /// <remarks>
        /// Use this property to determine if the cache has been loaded.
        /// </remarks>
        
        public Task<bool> WasCacheLoaded => _wascacheloaded.Value;
        
        /// <summary>
        /// Gets or sets a value indicating the contingent simulator while be invoked on contingent entry opening.
        /// </summary>
        
        public bool EnableSimulator { get; set; }
        
        #region public ‑ constructors
        
        /// <summary>
        /// Initializes the manager instance.
        /// </summary>
        /// <remarks>
        /// The default constructor for the ELNEVANContingentManager automatically initializes all properties that are
        /// necessary to properly use this class.
        /// </remarks>

        public ELNEVANContingentManager()
        {
            _contingents = new Dictionary<string, ELNEVANContingentEntry>();
            _wascacheloaded = new Lazy<Task<bool>>(() => ValidateWasCacheLoaded());
        }
        
        #endregion

        
        #region private ‑ methods
        
        private async Task<bool> ValidateWasCacheLoaded()
        {
            await LoadContingentCache();
            return true;
        }
        
        #endregion
        #region public ‑ methods
        
        public override string ToString()
        {
            return GetType().Name;
        }
        
        #endregion

        #region private ‑ methods
        
        /// <summary>
        /// Writes an associated optional debug message.
        /// </summary>
        /// <param name="trace">
        /// If set to true, the method writes the given message to the Common.Log system.
        /// </param>
        /// <param name="message">
        /// The message to write to the log.
        /// </param>
        
        private void Trace(bool trace, string message)
        {
            if (trace)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
            }
        }
        
        /// <summary>
        /// Posts a warning message.
        /// </summary>
        /// <param name="condition">
        /// The condition. This warning is only logged if this is set to true.
        /// </param>
        /// <param name="message">
        /// The message to write to the log.
        /// </param>
        
        private void Warning(bool condition, string message)
        {
            if (condition)
            {
                Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).Submit();
            }
        }
        #endregion
        
        /// <summary>
        /// Opens a CUBE contingent.
        /// </summary>
        /// <param name="contingent">
        /// The name of the CUBE contingent. This can be in any notational variant.
        /// </param>
        /// <returns>
        /// The CUBE contingent entry.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// Occurs when contingent is null, empty or invalid.
        /// </exception>
        /// <remarks>
        /// Use this method to open a CUBE contingent. Before you use this method, you are required
        /// to load the contingent cache so that the manager can look up the data for the
        /// requested contingent.
        /// </remarks>
        /// <seealso cref="BRIVOTEC.Contingent.ContingentManifestCache"/>

        public IContingentEntry OpenContingent(string contingent)
        {
            // Opening does not wait for the cache to load. The entry is created whether or not a
            // manifest exists, and an unknown name shows up only when the manifest lookup is
            // awaited.
            contingent = NormalizeContingentName(contingent);
            return GetEntry(contingent, true);
        }
        
        /// <summary>
        /// Joins a node to use the specified contingent's network.
        /// </summary>
        /// <param name="contingent">
        /// The contingent network to join.
        /// </param>
        /// <param name="adapter">
        /// The network adapter to bind all communications to. This is a required argument.
        /// </param>
        /// <param name="endpoints">
        /// An array that contains either one, or a list of endpoints to join. Providing an 
        /// array is optional, and is only necessary if the general connection logic
        /// is incapable of determining the connection details.
        /// </param>
        /// <remarks>
        /// Use this method to connect to a contingent network through a specified adapter and
        /// an (optional) endpoint address.
        /// </remarks>
        
        public void JoinNetwork(string contingent, INetworkAdapter adapter, params string[] endpoints)
        {
            // The name is normalized as in OpenContingent and GetClient, so "CUBE:x" binds the
            // entry of "x".
            contingent = NormalizeContingentName(contingent);
            var entry = GetEntry(contingent, true);
            // One Bind gives the adapter and every endpoint, so the adapter is bound also when no
            // endpoints are given.
            entry.Bind(adapter, endpoints);
        }
        
        /// <summary>
        /// Returns an instance of CUBE.X client for a given credential.
        /// </summary>
        /// <param name="contingent">
        /// The CUBE contingent to connect to.
        /// </param>
        /// <param name="credential">
        /// The security credential. This should be a valid user or daemon credential. Simple
        /// instrumentation credentials are not accepted by the node and will cause an error.
        /// </param>
        /// <returns>
        /// An awaitable task that returns an instance of IBRIRORIOClient.
        /// </returns>
        /// <exception cref="ApplicationException">
        /// Occurs when the contingent was not found.
        /// </exception>
        
        public async Task<IBRIRORIOClient> GetClient(string contingent, X509Certificate2 credential)
        {
            contingent = NormalizeContingentName(contingent);
            // Waiting for the cache load first means the entries from the manifest files exist
            // before the lookup, which does not create an entry.
            await WasCacheLoaded;
            var entry = GetEntry(contingent, false);
            if (entry != null)
            {
                return await entry.GetClient(credential);
            }
            throw new ApplicationException($"E4762-27: CUBE contingent {contingent.Quote()} was not found.");
        }
        
        /// <summary>
        /// Gets a contingent viewer for a given contingent name.
        /// </summary>
        /// <param name="contingent">
        /// Name of contingent.
        /// </param>
        /// <returns>
        /// The IContingentViewer implementation.
        /// </returns>
        
        public IContingentViewer GetViewer(string contingent)
        {
            contingent = NormalizeContingentName(contingent);
            return GetEntry(contingent, true).Viewer;
        }
        
        /// <summary>
        /// Gets a list of entry objects that represent the contingents that are currently
        /// known.
        /// </summary>
        /// <returns>
        /// An array of contingent entry objects.
        /// </returns>
        /// <remarks>
        /// Use this method to access all known contingent entries that are currently listed
        /// in the cached configuration. Name resolution and network settings are not confirmed
        /// by calling this method.
        /// </remarks>
        /// <seealso cref="BRIVOTEC.Contingent.ContingentManifestCache"/>
        
        public async Task<IContingentEntry[]> GetContingents()
        {
            // Waiting first ensures that the snapshot includes every entry created from the cache
            // directory.
            await WasCacheLoaded;
            
            lock (_contingents)
            {
                return _contingents.Values.ToArray();
            }
        }
        
        #region private ‑ methods
        
        /// <summary>
        /// Null, empty or whitespace input throws. Otherwise the name is lowercased and one leading
        /// "cube:" prefix is removed, so "CUBE:Alpha" becomes "alpha".
        /// </summary>
        private string NormalizeContingentName(string argument)
        {
            if (string.IsNullOrWhiteSpace(argument))
            {
                throw new ArgumentException("E4784-22: contingent argument malformed.");
            }
            argument = argument.ToLower();
            if (argument.StartsWith("cube:"))
            {
                argument = argument.Substring(5);
            }
            return argument;
        }
        
        /// <summary>
        /// Returns a contingent entry and optionally creates one.
        /// </summary>
        /// <param name="contingent">
        /// The name of the contingent entry to return.
        /// </param>
        /// <param name="createif">
        /// when this argument is true, and an entry by the given name isn't found, the method
        /// creates a new entry and returns this to the caller.
        /// </param>
        /// <returns>
        /// The retrieved or created entry instance.
        /// </returns>
        
        private ELNEVANContingentEntry GetEntry(string contingent, bool createif)
        {
            var result = null as ELNEVANContingentEntry;
            
            lock (_contingents)
            {
                // The non-short-circuit & is harmless here, since both operands are plain bools
                // and TryGetValue always runs anyway.
                if ((!_contingents.TryGetValue(contingent, out result)) & createif)
                {
                    result = new ELNEVANContingentEntry(this, contingent);
                    _contingents.Add(contingent, result);
                }
            }
            
            return result;
        }
        #endregion
        
        /// <summary>
        /// Loads the contingent cache.
        /// </summary>
        /// <param name="searchpath">
        /// The search path. When excluded, the method defaults to the default search path
        /// of the contingent manifest cache.
        /// </param>
        /// <remarks>
        /// Use this method to load the contingent manifest cache from the filesystem.
        /// </remarks>
        
        private async Task LoadContingentCache(string? searchpath = null)
        {
            // Only *.xml files in the top level of the directory are scanned. A file whose
            // lowercased name is not a valid contingent name is skipped without any message.
            searchpath = searchpath ?? ContingentManifestCache.DefaultSearchPath;
            var entries = new List<ELNEVANContingentEntry>();

            if (Directory.Exists(searchpath))
            {
                Trace(true, $"M4778-02: loading cache {searchpath.Quote()} ...");
                var files = Directory.GetFiles(searchpath, "*.xml");
                foreach (var file in files)
                {
                    var cname = Path.GetFileNameWithoutExtension(file);
                    cname = cname.ToLower();
                    if (ContingentManifestCache.IsValidContingentName(cname))
                    {
                        entries.Add(GetEntry(cname, true));
                    }
                }

                Trace(true, $"M4778-02: loading manifests ...");
                // All manifests load in parallel. A single failed lookup faults the whole load,
                // and with it WasCacheLoaded.
                await Task.WhenAll(entries.Select(e => e.Manifest));
            }
            else
            {
                // A missing directory only produces a warning. The load still counts as done, with
                // no entries.
                Warning(true, "W4778-03: CUBE contingent cache directory not available.");
            }
        }
    }
    #endregion
}
