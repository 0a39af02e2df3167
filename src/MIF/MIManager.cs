/*
 * Keeps a process-wide registry of management information sources and answers queries raised
 * through the base class's query event by routing them on the first path segment. Register and
 * UnRegister maintain _entries, keyed by the source object, and after each change rebuild
 * _sources, the name index that dispatch and listings read; both maps are guarded by _syncroot. An
 * empty path returns process facts plus a Sources collection, and "Sources" lists the registered
 * components. Any other first name is forwarded asynchronously to the source with that key. The
 * management domain identifier can be set only until it is first read.
 */
using Common;
using MIF.Abstract;
using MIF.Converters;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MIF
{
    public class MIManager : MISourceBase
    {
        public static MIManager Instance => _instance.Value;
        /// <summary>
        /// Lazy creates the single instance on the first access of Instance, and the private
        /// constructor leaves this as the only way to get one.
        /// </summary>
        private readonly static Lazy<MIManager> _instance = new Lazy<MIManager>(() => new MIManager());

        // sources members
        private readonly Dictionary<object, SourceEntry> _entries;
        /// <summary>
        /// This is the name index that RecomputeIndex rebuilds from _entries. When two entries
        /// share a Key, the later one enumerated overwrites the earlier, so only one of them is
        /// reachable by name.
        /// </summary>
        private Dictionary<string, SourceEntry> _sources;
        /// <summary>
        /// Fixed on the first read of ManagementDomainID; after that SetMID throws.
        /// </summary>
        private readonly Lazy<string> _mid;
        private string _givenmid;
        private readonly object _syncroot = new object();
        private MIManager()
        {
            // initialize members
            _entries = [];
            _sources = [];
            _mid = new Lazy<string>(ValidateMID);

            AddHandler<MISourceBase.QueryEvent>(ProcessQuery);

            RecomputeIndex();
        }

        /// <summary>
        /// Management Domain Identifier (this is a unique identifier of the management domain)
        /// </summary>
        public string ManagementDomainID
        {
            get => _mid.Value;
            set => SetMID(value);
        }

        /// <summary>
        /// Name of the main program
        /// </summary>
        public string ProgramName { get; set; }

        /// <summary>
        /// Name of the main program package
        /// </summary>
        public string ProgramPackage { get; set; }

        /// <summary>
        /// Version of the main program
        /// </summary>
        public string ProgramVersion { get; set; }

        /// <summary>
        /// Enumerates sources
        /// </summary>
        public IEnumerable<string> Sources => GetSourceNames();

        public override string ToString()
        {
            return this.GetType().Name;
        }

        #region private area

        protected bool ShowVerbose
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(MIManager));
            }
        }

        protected void Trace(string message)
        {
            Trace(ShowVerbose, message);
        }

        protected void Trace(bool condition, string message)
        {
            // is it allowed?
            if (condition)
            {
                Log.Create(LogSeverity.debug).WithHeader("[{0,-30}] {1}", this, message).Submit();
            }
        }
        #endregion

        /// <summary>
        /// ValidateMID reads _givenmid only once, inside the Lazy, so a value given after that read
        /// could never take effect and is rejected instead.
        /// </summary>
        private void SetMID(string value)
        {
            // already set?
            if (!_mid.IsValueCreated)
            {
                // set
                _givenmid = value;
            }
            else
            {
                // confess
                throw new InvalidOperationException("E5180-12: management domain identifier was already evaluated.");
            }
        }

        private string ValidateMID()
        {
            // A null or never-set value falls back to the user's domain name.
            var result = _givenmid ?? Environment.UserDomainName;
            // confess
            Trace(Verbose, $"M5180-13: using management domain {result.Quote()}.");
            return result;
        }

        /// <summary>
        /// Accepts only IMISource instances. Registering the same object again adds no second entry
        /// but re-applies the parameters, so a later call can rename the source or replace its
        /// tags. The index is rebuilt when the entry is new or ApplyParameters reports a change,
        /// and the old name then disappears from _sources.
        /// </summary>
        public void Register(object source, MISourceParameters parameters = null)
        {
            SourceEntry entry;
            bool needsindexrefresh = false;
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            else if (!(source is IMISource))
            {
                throw new ArgumentException($"E4862-09: source [{source}] was not accepted.");
            }
            lock (_syncroot)
            {
                // already registered ?
                if (!_entries.TryGetValue(source, out entry))
                {
                    // setup
                    entry = new SourceEntry(source);
                    _entries.Add(source, entry);
                    Trace($"M4093-05: MI manager component [{source}] added.");
                    needsindexrefresh = true;
                }
                if (entry.ApplyParameters(parameters) || needsindexrefresh)
                {
                    RecomputeIndex();
                }
            }
        }

        /// <summary>
        /// Entries are matched by the source object itself, so an object that was never registered
        /// is ignored; a null source makes Dictionary.Remove throw ArgumentNullException.
        /// </summary>
        public void UnRegister(object source)
        {
            lock (_syncroot)
            {
                // already registered ?
                if (_entries.Remove(source))
                {
                    Trace($"M4093-05: MI manager component [{source}] removed.");
                    RecomputeIndex();
                }
            }
        }

        /// <summary>
        /// QueryDispatch either completes the event itself, directly or from a continuation, and
        /// returns true, or it throws. When it throws, the warning is logged and the event is
        /// completed here with the exception, so a failed dispatch still completes the event.
        /// </summary>
        private void ProcessQuery(MISourceBase.QueryEvent e)
        {
            var dispatched = false;
            Exception error = null;
            try
            {
                // is it for me ?
                dispatched = QueryDispatch(e);
            }
            catch (Exception ex)
            {
                Warning(true, "W4861-04: dispatch failed: " + ex.Message, ex);
                error = ex;
            }
            // were we designed for this data
            if (!dispatched)
            {
                // defer
                e.Complete(error);
            }
        }
        /// <summary>
        /// Clears and refills the index, so a changed Key replaces its old name rather than adding
        /// a second one.
        /// </summary>
        private void RecomputeIndex()
        {
            // delete index 
            _sources.Clear();
            foreach (var entry in _entries.Values)
            {
                _sources[entry.Key] = entry;
            }
        }
        /// <summary>
        /// Routes on the first segment of the analysed query. For example, with an entry keyed
        /// "Cache", the path "Cache/Items" sends the query from CreateNestedQuery to that source
        /// and finishes e when the source's task ends. An unknown first name throws, which
        /// ProcessQuery turns into a completed event carrying the error. Returns true whenever it
        /// does not throw.
        /// </summary>
        private bool QueryDispatch(MISourceBase.QueryEvent e)
        {
            string firstname;
            var query = new MIQueryAnalyzer(e.Parameters);
            Trace(ShowIO, $"M4109-03: MI ====> query  {query.Path.Quote()}", ObjectDebugFormatter.ToDebugString(e.Parameters));
            if (0 == query.NumberOfSegments)
            {
                e.Result = CreateResult().WithRecordSet(GetProcessRS()).WithRecordSet(GetCollectionRS());
                e.Complete();
            }
            else
            {
                // lookup collection
                firstname = query.Names.First();
                var derived = query.CreateNestedQuery();
                // This name is matched before the source index, so a source registered under the
                // key "Sources" cannot be reached by this path.
                if (firstname == "Sources")
                {
                    // return list of components
                    e.Result = CreateResult().WithRecordSet(GetSourcesRS());
                    e.Complete();
                }
                else if (TryLookupSource(firstname, out var entry))
                {
                    // The task is not awaited: QueryDispatch returns true at once, and
                    // QueryComplete receives the finished task, whether it succeeded or faulted,
                    // and uses it to finish e.
                    QuerySource(entry, derived).ContinueWith(t =>
                    {
                        // forward request
                        QueryComplete(e, t, firstname);
                        return;
                    });
                }
                else
                {
                    throw new ArgumentException($"E4109-04: MI manager path {firstname.Quote()} was not accepted.");
                }
            }
            return true;
        }

        private Task<MIResult> QuerySources(MIQuery query)
        {
            return (Task.WhenAll(GetEntries().Select(s => QuerySource(s, query)).ToArray()).ContinueWith(t =>
            {
                // create base
                var derived = CreateResult("Sources");
                if (null == t.Exception)
                {
                    derived = derived.WithNestedResults(t.Result);
                }
                return derived;
            }));
        }

        /// <summary>
        /// Because the method is async, an exception from the source's Query ends up in the
        /// returned task and reaches the continuation in QueryDispatch.
        /// </summary>
        private async Task<MIResult> QuerySource(SourceEntry entry, MIQuery query)
        {
            if (entry.Source is IMISource value)
            {
                return await value.Query(query);
            }
            else
            {
                return CreateResult().WithErrorMessage($"W4097-24: source [{entry}] was not supported.");
            }
        }
        private MIRecordSet GetProcessRS()
        {
            // The values are taken when the method is called. GetTotalMemory(false) reports memory
            // without forcing a collection, and a null entry assembly gives a null location.
            var info = new MIProcess()
            {
                ProcessIdentifier = Process.GetCurrentProcess().Id,
                DomainName = Environment.UserDomainName,
                UserName = Environment.UserName,
                GCMemory = GC.GetTotalMemory(false),
                CommandLine = Environment.CommandLine,
                EntryAssembly = Assembly.GetEntryAssembly()?.Location,
                Implementation = this.GetType().AssemblyQualifiedName,
            };
            return MIRecordSetFactory.CreateSelf(info);
        }

        private MIRecordSet GetCollectionRS()
        {
            return MIRecordSetFactory.CreateCollection(new MICollection("Sources"));
        }
        private MIRecordSet GetSourcesRS()
        {
            // create collection of components
            return MIRecordSetFactory.Create<MIComponent>("Sources", GetEntries().Select(ConvertEntry), MIRecordSetFlags.None);
        }

        private SourceEntry LookupSource(string key)
        {
            SourceEntry result;
            // safe access index
            lock (_syncroot)
            {
                // lookup entry
                if (!_sources.TryGetValue(key, out result))
                {
                    throw new FileNotFoundException($"E4096-10: MI source {key.Quote()} was not found.");
                }
            }
            return result;
        }

        private bool TryLookupSource(string key, out SourceEntry entry)
        {
            lock (_syncroot)
            {
                return _sources.TryGetValue(key, out entry);
            }
        }

        private MIComponent ConvertEntry(SourceEntry argument)
        {
            return new MIComponent()
            {
                Key = argument.Key,
                TypeIdentifier = argument.Source.GetType().AssemblyQualifiedName,
                Tags = argument.Tags?.ToList(),
            };
        }

        /// <summary>
        /// This is the default key when no Key parameter is given, for example
        /// "DiskSource-46104728". Hash codes need not be distinct, so two sources of the same type
        /// can derive the same key.
        /// </summary>
        private static string DeriveComponentKey(object source)
        {
            return $"{source.GetType().Name}-{source.GetHashCode()}";
        }

        private IEnumerable<SourceEntry> GetEntries()
        {
            // return entries
            lock (_syncroot)
            {
                // Copies the values under the lock, so callers can enumerate them after the lock
                // is released while registrations change.
                return _sources.Values.OrderBy(s => s.Key).ToList();
            }
        }

        private IEnumerable<string> GetSourceNames()
        {
            // return entries
            lock (_syncroot)
            {
                return _sources.Keys.ToList();
            }
        }
        /// <summary>
        /// Represents registered source
        /// </summary>
        private class SourceEntry
        {
            /// <summary>
            /// Computed on the first read of Key while no given key is set, and kept after that.
            /// </summary>
            private readonly Lazy<string> _key;
            private string _givenkey;

            public SourceEntry(object source)
            {
                Source = source;
                _key = new Lazy<string>(() => DeriveComponentKey(Source));
            }

            /// <summary>
            /// Unique key/identifier (assumed or given by user)
            /// </summary>
            public string Key => _givenkey ?? _key.Value;

            /// <summary>
            /// Object instance
            /// </summary>
            public object Source { get; }

            /// <summary>
            /// Optional tags
            /// </summary>
            public HashSet<string> Tags { get; private set; }

            /// <summary>
            /// Applies manager parameters
            /// </summary>
            public bool ApplyParameters(MISourceParameters parameters = null)
            {
                // Reports whether the key or tags changed in a way the index or listings would
                // show. For example, an entry with tags {a} that receives the same Key and empty
                // Tags drops Tags to null and returns true; the same call again returns false.
                // Null parameters change nothing.
                var result = false;
                // parameters given?
                if (parameters != null)
                {
                    // overriding source identifier?
                    if (_givenkey != parameters?.Key)
                    {
                        // overriding source identifier
                        _givenkey = parameters!.Key;
                        result = true;
                    }
                    // pick-up tag
                    var tags = parameters?.Tags;
                    // Empty or missing tags clear any existing tags; clearing existing tags also
                    // sets the result.
                    if (null != tags && 0 < tags.Count)
                    {
                        // prepare first
                        Tags?.Clear();
                        // Non-empty tags always report a change, even when the new set equals the
                        // old one.
                        Tags ??= []; foreach (var item in tags) Tags.Add(item);
                        result = true;
                    }
                    else
                    {
                        result |= Tags != null; Tags = null;
                    }
                }
                return result;
            }
        }
    }
}
