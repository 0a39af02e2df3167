/*
 * Keeps one process-wide registry that turns repository names, aliases, host names and URIs into
 * repository entries, and hands out stream repositories, readers, writers and registered
 * repository properties. GetRepositoryLocator is the hub: it resolves the input to a normalized
 * host key, and under a lock on the repository map it creates the entry once, stores it and
 * records a short alias for it. GetStreamRepository and Lookup go through it, and GetRepositories
 * reads the same map. The local cache directory and the local stream cache are built lazily, and
 * Clear rebuilds them through Invalidate so the directory is resolved again on next use.
 */
using DORLERIA.Converters;
using DORLERIA.Publications;
using DORLERIA.Repositories.Abstract;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.IO;
using DORLERIA.Validation;
using Common;
using Common.Collections;
using Common.Configuration;
using Common.Stateful;
using Security.Context;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Repositories
{
    [ObjectFactory(ObjectFactoryMode.InstanceProperty)]
    public class RepositoryManager : IRepositoryManager
    {
        /// <summary>
        /// Entries keyed by the lowercased, normalized host key; both this map and the alias map
        /// are guarded by locking this map.
        /// </summary>
        private readonly Dictionary<string, RepositoryEntry> _repositories;
        private readonly Dictionary<string, RepositoryEntry> _aliases; // postcondition: aliases are a subset of hostnames in repositories map.
        /// <summary>
        /// Property registrations keyed by DerivePropertyKey; guarded by locking this map, except
        /// in Clear, which snapshots the values under the repository lock.
        /// </summary>
        private readonly Dictionary<string, PropertyEntry> _properties;
        private readonly Lazy<IStreamRepository> _volatilestore;
        /// <summary>
        /// Not readonly because Invalidate replaces this and the directory lazy on construction and
        /// on Clear.
        /// </summary>
        private Lazy<LocalStreamRepository> _localstreamcache;
        private Lazy<string> _localdirectory;

        public IIoDispatcher IoDispatcher { get; }

        private static readonly Lazy<RepositoryManager> _instance = new Lazy<RepositoryManager>(() => new RepositoryManager());

        public static RepositoryManager Instance
        {
            get
            {
                return _instance.Value;
            }
        }

        public IStreamRepository VolatileStore
        {
            get { return _volatilestore.Value; }
        }

        public ILocalStreamRepository LocalStreamCache
        {
            get { return _localstreamcache.Value; }
        }

        public string LocalCacheDirectory
        {
            get { return _localdirectory.Value; }
        }

        public static string DefaultLocalCacheDirectory { get; set; }

        /// <summary>
        /// The property map must exist before RegisterProperty runs at the end, and Invalidate must
        /// run before anything reads LocalCacheDirectory.
        /// </summary>
        private RepositoryManager()
        {
            _aliases = new Dictionary<string, RepositoryEntry>();
            _properties = new Dictionary<string, PropertyEntry>();
            _repositories = new Dictionary<string, RepositoryEntry>();
            _volatilestore = new Lazy<IStreamRepository>(() => new VolatileStreamRepository());
            this.Invalidate();
            this.IoDispatcher = new IoDispatcher();
            this.RegisterProperty(typeof(INotificationService), null, GetNotificationService, true);
        }

        public override string ToString()
        {
            return this.GetType().Name;
        }

        internal static bool Verbose { get { return ClassTrace.IsTraceEnabled(typeof(RepositoryManager)); } }
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }
        /// <summary>
        /// Shorthand that logs at debug severity when the condition holds.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                this.Trace(true, LogSeverity.debug, message, data);
            }
        }

        /// <summary>
        /// Replacing both lazies means the next access resolves the directory again and builds a
        /// new local stream cache over it; the cache lazy reads LocalCacheDirectory, so it also
        /// triggers directory resolution.
        /// </summary>
        private void Invalidate()
        {
            _localdirectory = new Lazy<string>(ValidateLocalCacheDirectory);
            _localstreamcache = new Lazy<LocalStreamRepository>(() => new LocalStreamRepository(this.LocalCacheDirectory));
        }

        /// <summary>
        /// Precedence is the static DefaultLocalCacheDirectory, then the CacheDirectory app
        /// setting, then a fixed folder under local application data. Only that last fallback is
        /// created here; a configured path that does not exist makes the first access of
        /// LocalCacheDirectory or LocalStreamCache throw DirectoryNotFoundException.
        /// </summary>
        private string ValidateLocalCacheDirectory()
        {
            string result;

            if (RepositoryManager.DefaultLocalCacheDirectory != null)
            {
                result = RepositoryManager.DefaultLocalCacheDirectory;
            }
            else
            {
                var o = System.Configuration.ConfigurationManager.AppSettings["CacheDirectory"];
                if (o != null)
                {
                    result = o;
                }
                else
                {
                    result = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "QUASADEX", "Cache");
                    if (!System.IO.Directory.Exists(result))
                    {
                        System.IO.Directory.CreateDirectory(result);
                    }
                }
            }

            if (!System.IO.Directory.Exists(result))
            {
                throw new DirectoryNotFoundException($"E4264-02: local cache directory {result.Quote()} was not found.");
            }
            this.Trace(RepositoryManager.Verbose, $"M4264-03: using local cache {result.Quote()}.");
            return result;
        }

        /// <summary>
        /// A null uri counts as "." and maps to the local entry. An identifier is looked up as an
        /// alias only, with no entry created, and an unknown alias throws. A bare host name becomes
        /// the key directly, and other input must be a URI whose host name can be extracted, or an
        /// ArgumentException is thrown.
        /// </summary>
        public IRepositoryLocator GetRepositoryLocator(string uri)
        {
            uri = uri ?? ".";

            string hostname;
            RepositoryEntry result;

            if (uri == ".")
            {
                hostname = ".";
                uri = null;
            }
            else
            {
                // The alias branch returns early, so an identifier never reaches host-name
                // validation or entry creation.
                if (NameValidation.ValidateIdentifier(uri))
                {
                    bool found;
                    lock (this._repositories)
                    {
                        found = this._aliases.TryGetValue(uri, out result);
                    }
                    if (!found)
                    {
                        throw new ApplicationException($"E5167-07: repository alias {uri.Quote()} was not defined.");
                    }
                    return result;
                }
                else if (NameValidation.ValidateHostName(uri))
                {
                    hostname = uri;
                    uri = null;
                }
                else if ((hostname = UriDiscriminator.GetHostName(uri)) != null)
                {
                    uri = RepositoryUriValidator.NormalizeRepositoryURI(uri);
                    if (RepositoryManager.IsLocalHost(hostname) && Uri.TryCreate(uri, UriKind.Absolute, out var u))
                    {
                        if (u.Scheme.StartsWith("http"))
                        {
                            hostname = $"{u.Host}:{u.Port}";
                        }
                        else if (u.Scheme == "cube")
                        {
                            // Takes the two colon-separated parts after the scheme, ignoring any
                            // query: "cube:localhost:9000" gives "localhost:9000".
                            hostname = uri.Split('?').First().Split(':').Skip(1).Take(2).ToSeparatorList(":");
                        }
                        else
                        {
                            throw new NotSupportedException($"E5167-04: scheme {u.Scheme.Quote()} was not supported in conjunction with localhost.");
                        }
                    }
                }
                else
                {
                    throw new ArgumentException($"E5166-28: unable to extract hostname from URI {uri.Quote()}.");
                }
            }

            if (hostname != "." && !RepositoryManager.IsLocalHost(hostname, true) && !NameValidation.ValidateHostName(hostname))
            {
                throw new ArgumentException($"E5166-27: invalid hostname {hostname.Quote()}.");
            }

            // Lowercasing makes keys case-insensitive, so "Repo.Example.org" and
            // "repo.example.org" share one entry.
            hostname = hostname.Normalize().ToLower();

            // Lookup, creation, insertion and alias registration happen under one lock, so
            // concurrent callers for the same host get the same entry object.
            lock (this._repositories)
            {
                if (!this._repositories.TryGetValue(hostname, out result))
                {
                    this.Trace(RepositoryManager.Verbose, $"M5165-01: repository {hostname.Quote()} create entry ...", uri);
                    result = CreateRepositoryEntry(hostname, uri);
                    this._repositories.Add(hostname, result);
                    this.RegisterAlias(result);
                    this.Trace(RepositoryManager.Verbose, $"M4380-01: repository {hostname.Quote()} added.", new { location = result.Location, type = result.GetType().Name }.ToDebugString());
                }
            }

            return result;
        }

        /// <summary>
        /// Only dotted host names get an alias, namely their first label: "repo.example.org"
        /// registers "repo". The indexer assignment means a later host with the same first label
        /// takes over the alias. Callers hold the repository lock, which also guards the alias map.
        /// </summary>
        private void RegisterAlias(RepositoryEntry result)
        {
            string alias;
            var hostname = result.HostName;
            if (NameValidation.ValidateHostName(hostname))
            {
                var parts = result.HostName.Split('.');
                if (parts.Length > 1)
                {
                    alias = parts[0];
                    this._aliases[alias] = result;
                    this.Trace(RepositoryManager.Verbose, $"M5167-06: repository {hostname.Quote()} alias {alias.Quote()} registered.");
                }
            }
        }

        public IStreamRepository GetStreamRepository(IRepositoryLocator locator, ISecurityContext security = null)
        {
            IStreamRepository result;
            RepositoryEntry entry;

            // An entry passed in is used as is; any other locator is resolved by its Location,
            // which may create and register a new entry.
            if (locator is RepositoryEntry e)
            {
                entry = e;
            }
            else
            {
                entry = (RepositoryEntry)this.GetRepositoryLocator(locator.Location);
            }
            entry.GetRepositoryService(out result, security);

            return result;
        }

        public IStreamRepository GetStreamRepository(string uri, ISecurityContext security = null)
        {
            IStreamRepository result;

            result = this.GetStreamRepository(this.GetRepositoryLocator(uri), security);

            return result;
        }

        /// <summary>
        /// Each call returns a new writer bound to the given source, with GZIP compression and the
        /// SP4253 protection method.
        /// </summary>
        public IRepositoryWriter GetWriter(IRepositoryBindingSource rbs = null)
        {
            return new RepositoryWriter()
                .WithBindingSource(rbs)
                .WithCompression(Streams.Data.CompressionMethod.GZIP)
                .WithProtection(new Streams.Data.ProtectionParameters(Streams.Data.ProtectionMethod.SP4253));
        }

        public IRepositoryReader GetReader()
        {
            return new RepositoryReader();
        }

        /// <summary>
        /// The local "." entry is left out; the array copy is taken under the lock, so callers can
        /// enumerate it while the map changes.
        /// </summary>
        public IEnumerable<IRepositoryLocator> GetRepositories()
        {
            lock (this._repositories)
            {
                return _repositories.Values.Where(r => !(r is LocalRepositoryEntry)).ToArray();
            }
        }

        /// <summary>
        /// Registering the same type and name again replaces the previous entry.
        /// </summary>
        public void RegisterProperty(Type proptype, string propname, Func<IRepositoryLocator, ISecurityContext, Task<object>> getter, bool isshared = false)
        {
            var key = this.DerivePropertyKey(proptype, propname);
            lock (this._properties)
            {
                var prop = new PropertyEntry(proptype, propname, getter, isshared);
                this._properties[key] = prop;
                this.Trace(RepositoryManager.Verbose, $"M4554-11: repository property {key.Quote()} registered.");
            }
        }

        /// <summary>
        /// With nothrow set, a missing key returns null instead of throwing ArgumentException.
        /// </summary>
        internal PropertyEntry GetPropertyEntry(Type proptype, string propname, bool nothrow = false)
        {
            var key = this.DerivePropertyKey(proptype, propname);
            PropertyEntry result;
            lock (this._properties)
            {
                if (!this._properties.TryGetValue(key, out result))
                {
                    if (!nothrow)
                    {
                        throw new ArgumentException($"E4507-17: property {key.Quote()} was not registered.");
                    }
                    else
                    {
                        result = null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Registered properties are not removed; each is told to Clear its own state, outside the
        /// lock, so registrations made in the constructor stay available.
        /// </summary>
        public void Clear()
        {
            HashSet<PropertyEntry> props;
            lock (this._repositories)
            {
                this._repositories.Clear();
                this._aliases.Clear();
                props = this._properties.Values.ToHashSet();
            }
            foreach (var p in props)
            {
                p.Clear();
            }
            this.Invalidate();
            this.Trace(RepositoryManager.Verbose, "M4924-02: DORLERIA repository manager cleared.");
        }

        public static IRepositoryLocator Lookup(string location)
        {
            return RepositoryManager.Instance.GetRepositoryLocator(location);
        }

        public static IEnumerable<IRepositoryLocator> Lookup(IEnumerable<string> locations)
        {
            return new OrderedSet<IRepositoryLocator>(locations.Select(Lookup)); // this preserves order while removing duplicates.
        }

        /// <summary>
        /// "." maps to the local entry and "#" to the volatile entry; any other host becomes a
        /// remote entry holding the endpoint URIs, which may contain a null when the caller had
        /// only a host name.
        /// </summary>
        private RepositoryEntry CreateRepositoryEntry(string hostname, params string[] epuris)
        {
            RepositoryEntry result;

            if (hostname == ".")
            {
                result = new LocalRepositoryEntry(this);
            }
            else if (hostname == "#")
            {
                result = new VolatileRepositoryEntry(this);
            }
            else
            {
                result = new RemoteRepositoryEntry(this, hostname, epuris);
            }

            return result;
        }

        private string NormalizeRepositoryURI(string uri)
        {
            uri = uri ?? ".";
            uri = RepositoryUriValidator.NormalizeRepositoryURI(uri);
            return uri;
        }

        /// <summary>
        /// The key is the type's full name, with "#name" appended when a name is given: type
        /// System.String with name "x" gives "System.String#x", and a null name gives
        /// "System.String".
        /// </summary>
        private string DerivePropertyKey(Type proptype, string propname)
        {
            return proptype.FullName + (propname != null ? $"#{propname}" : null);
        }

        private string DeriveRepositoryKey(string uri)
        {
            return uri.Split('?').First();
        }

        private Task<object> GetNotificationService(IRepositoryLocator locator, ISecurityContext context)
        {
            return RepositoryDriverFactory.GetNotificationService(locator, context);
        }

        /// <summary>
        /// Compares only the part before the first colon with "localhost", ignoring case, so
        /// "LOCALHOST:5000" matches.
        /// </summary>
        internal static bool IsLocalHost(string somehostname, bool requireport = false)
        {
            bool result;

            var parts = somehostname.Split(':');
            result = "localhost".Equals(parts.FirstOrDefault(), StringComparison.InvariantCultureIgnoreCase);
            if (requireport)
            {
                result = parts.Length > 1;
            }

            return result;
        }

    }
}
