/*
 * Keeps one lazily built data engine adapter per distinct set of connection parameters and shares
 * it across callers. GetAdapter turns the parameters into a hash key, finds or adds an
 * AdapterEntry under a lock on the map, and then reads the entry's adapter outside the lock. That
 * first read runs CreateAdapter, which resolves protection settings, picks the engine
 * implementation and copies the parameters onto it. Clear empties the map and passes the entries
 * to a disposal context, so pooled adapters are unmounted and disposed.
 */
using System;
using Security.P4363;
using SQL2DB.BlockDevices;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using Common;

namespace SQL2DB.Client
{
    /// <summary>
    /// Utility class: maintains a mapping from connection parameters to adapter instances.
    /// </summary>
    public class ConnectionPool
    {
        /// <summary>
        /// Maps the hashed key from MakeKey to its entry; every read and write of it happens inside
        /// lock(_adaptermap).
        /// </summary>
        private readonly Dictionary<string, AdapterEntry> _adaptermap;
        #region Instance
        /// <summary>
         /// Accessor to Singleton instance.
         /// </summary>
         public static ConnectionPool Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// Lazy in its default thread-safe mode builds the single pool on the first read of
        /// Instance, even if several threads read it at once.
        /// </summary>
        static readonly Lazy<ConnectionPool> _instance = new
            Lazy<ConnectionPool>(()=>new ConnectionPool());

        static ProtectionManager PM { get { return ProtectionManager.Instance; } }

        /// <summary>
        /// Instance constructor, used by the singleton accessor.
        /// </summary>
        ConnectionPool()
        {
            _adaptermap = new Dictionary<string, AdapterEntry>();
        }

        ~ConnectionPool()
        {
        }

        /// <summary>
        /// Pairs the parameters with a not-yet-created adapter, so a pool entry can be added
        /// quickly while holding the lock and the costly creation happens later.
        /// </summary>
        private class AdapterEntry : IDisposable
        {
            public AdapterEntry(ConnectionParameters p)
            {
                Parameters = p;
                // Creation runs outside the pool lock on first read of Adapter; Lazy's default
                // mode runs it once even if several threads race, and caches any exception it
                // throws, so GetAdapter drops an entry whose creation failed.
                _adapter = new Lazy<IDataEngineAdapter>(()=>CreateAdapter(p));
            }

            /// <summary>
            /// Its IsValueCreated tells Dispose whether there is anything to tear down.
            /// </summary>
            private readonly Lazy<IDataEngineAdapter> _adapter;
            private bool _wasdisposed = false;

            public IDataEngineAdapter Adapter
            {
                get { return _adapter.Value; }
            }

            public ConnectionParameters Parameters { get; }

            public void Dispose()
            {
                // A second Dispose call does nothing.
                if (!_wasdisposed)
                {
                    _wasdisposed = true;
                        // An entry whose adapter was never read has no adapter to dispose;
                        // checking IsValueCreated avoids creating one only to dispose it.
                        if (_adapter.IsValueCreated)
                        {
                        // UnMountOnClose is set before Dispose so that disposing the pooled
                        // adapter also unmounts it.
                        _adapter.Value.UnMountOnClose = true;
                        _adapter.Value.Dispose();
                        }
                }
            }
        }
        #endregion
        #region Tracing
        /// <summary>
        /// Checked on each use, so enabling the trace flag takes effect without restarting the
        /// pool.
        /// </summary>
        static bool Verbose { get { return ClassTrace.IsTraceEnabled(typeof(Diagnostics.VdbClientPoolTraceFlag)); } }

        /// <summary>
        /// Utility: trace emitter.
        /// </summary>
        /// <param name="message">trace message</param>
        static void Trace(bool condition, string message, params object[] data)
        {
            // Callers pass Verbose here, so nothing is logged unless the pool trace flag is on.
            if (condition)
            {
                Log.Create(LogSeverity.highlight)
                    .WithHeader("[{0,-30}] {1}", "ConnectionPool", message)
                    .WithData(data)
                    .Submit();
            }
        }
        #endregion
        #region Pool Methods
        /// <summary>
        /// Get an adapter for this process.
        /// </summary>
        public IDataEngineAdapter GetAdapter(ConnectionParameters parameters)
        {
            // Built before the lock is taken, because hashing the parameters needs no shared
            // state.
            var key = MakeKey(parameters);
            AdapterEntry entry;
            // Only the lookup and insert are locked; holding the lock while the adapter is created
            // would make every caller wait for one slow creation.
            lock(_adaptermap)
            {
                if (!_adaptermap.TryGetValue(key, out entry))
                {
                    entry = new AdapterEntry(parameters);
                    _adaptermap.Add(key, entry);
                    Trace(Verbose, $"M4280-01: ADB pool {key} added:", parameters.ToDebugString());
                }
            }
            try
            {
                // The first read runs CreateAdapter; later reads, from this or any other caller
                // with the same key, get the cached adapter.
                return entry.Adapter;
            }
            catch
            {
                lock(_adaptermap)
                {
                    AdapterEntry current;
                    // The entry is removed only if the map still holds this same entry, so one
                    // that Clear or another caller has since put under the key stays in place.
                    if (_adaptermap.TryGetValue(key, out current) && current == entry)
                    {
                        _adaptermap.Remove(key);
                    }
                }
                // The failed entry has been removed from the map, so the next call with these
                // parameters tries creation again instead of getting Lazy's cached exception.
                throw;
            }
        }

        public void ReleaseAdapter(IDataEngineAdapter adapter)
        {
        }

        /// <summary>
        /// Removes all the cached adapters.
        /// </summary>
        public void Clear()
        {
            // dc is disposed only after the lock below has been released.
            using (var dc = new DisposalContext(true))
            {
                lock (_adaptermap)
                {
                    if (_adaptermap.Count > 0)
                    {
                        // The entries go to dc while still locked, and the map is emptied at once,
                        // so a later GetAdapter builds new adapters.
                        dc.AddDisposal(_adaptermap.Values);
                        _adaptermap.Clear();
                    }
                }
            }
        }
        #endregion
        #region Creation
        /// <summary>
        /// Protection parameters are resolved first, so a missing credential throws before any
        /// engine object is created.
        /// </summary>
        private static IDataEngineAdapter CreateAdapter(ConnectionParameters p)
        {
            var pp = PopulateProtectionParameters(p);

            var engineadapter = CreateEngine(p.EngineSelection);
            engineadapter.FilesDirectory = p.DirectoryPath;
            engineadapter.BlockDeviceDriver = p.BlockDeviceDriver;
            engineadapter.CatalogName = p.InitialCatalog;
            engineadapter.SchemaDLL = p.SchemaDLL;
            engineadapter.Protection = pp;

            // Read once so that the trace flag's value is fetched a single time here.
            var verbose = Verbose;
            Trace(verbose, $"M4273-17: ADB pool {MakeKey(p)} adapter [{engineadapter}] created:", p.ToDebugString());

            return engineadapter;
        }

        private static ProtectionParameters PopulateProtectionParameters(ConnectionParameters p)
        {
            ICredential credential;
            ProtectionParameters pp = null;

            var key = p.SecurityKeyIdentifier;
            var name = p.SecurityMethod;
            // With no Security method the adapter gets null protection, and the key identifier is
            // not used.
            if (name != null)
            {
                credential = PM.GetService(name).LookupCredential(key);
                // A method that is set but has no credential for the key is rejected with
                // ArgumentException instead of leaving the adapter unprotected.
                if (credential == null)
                {
                    throw new ArgumentException($"E4281-05: credential {key} was unavailable.");
                }

                pp = new ProtectionParameters();
                pp.Method = name;
                pp.KeyIdentifier = key;
                pp.Credential = credential;
            }

            return pp;
        }

        private static IInProcessDataEngineAdapter CreateEngine(string argument)
        {
            IInProcessDataEngineAdapter engineadapter;

            // Matching on a string is ordinal and case-sensitive, so "objectfactory" goes to the
            // default branch.
            switch(argument)
            {
            // A missing Engine entry leads to the built-in in-process adapter.
            case null:
                engineadapter = new Engine.InProcessDataEngineAdapter();
                break;

            case "ObjectFactory":
                engineadapter = ObjectFactory.CreateInstance<IInProcessDataEngineAdapter>();
                break;

            // Any other engine name throws ArgumentException, which GetAdapter passes on after
            // removing the entry.
            default:
                throw new ArgumentException($"E4260-07: engine selection {argument.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
            }
            return engineadapter;
        }

        /// <summary>
        /// Equal parameter sets produce equal keys, so they share one pooled adapter.
        /// </summary>
        private static string MakeKey(ConnectionParameters p)
        {
            var sb = new StringBuilder();
            foreach (var field in typeof(ConnectionParameters).GetDataMembers())
            {
                var value = field.GetValue(p);
                // Null members are left out, so an unset member and one set to null give the same
                // key. With DirectoryPath set to /d and only SchemaDLL otherwise set, the text is
                // the two "Name=value" pairs joined by ";", in the order GetDataMembers returns.
                if (value != null)
                {
                    if (0 < sb.Length)
                    {
                        sb.Append(";");
                    }
                    sb.Append(field.Name + "=" + value?.ToString());
                }
            }

            // The joined text is hashed, so key strings in traces show no paths or credential
            // identifiers.
            return sb.ToString().ToSHA256().To20String();
        }
        #endregion
    }
}
