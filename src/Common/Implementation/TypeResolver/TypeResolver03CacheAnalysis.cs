using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Common.Implementation.TypeResolver
{
    // Responsibility: cache analysis and installation.

    internal abstract class TypeResolver03CacheAnalysis : TypeResolver02Loading
    {
        /// <summary>
        /// Resolves the generated cache type lazily, so the cache assembly is only loaded when an
        /// analysis step first asks for it.
        /// </summary>
        public TypeResolver03CacheAnalysis()
        {
            _typecachetype =
                new(ValidateTypeCacheType);

            this.AddHandler<AnalyzeEvent>(ProcessAnalyze);
        }

        protected override void OnStateChanged(
            ResolverState sold, ResolverState snew)
        {
            base.OnStateChanged(sold, snew);

            // Only when the generated cache was installed and no assembly scan ran; the loaded
            // path registers factories in the object-factory layer instead.
            if (false == WasLoaded
                && snew is Applying
                && TypeCache is not null)
            {
                TypeCache.RegisterFactories();

                // Shortcut to apply-complete.  Required, since FetchAssemblies won't run...
                QueueEvent(new ApplyCompleteEvent());
            }
        }

        /// <summary>
        /// Analyzes typecache presence and
        /// starts apply upon success.
        /// </summary>
        private void ProcessAnalyze(AnalyzeEvent e)
        {
            // A usable cache skips loading and goes straight to applying; any failure falls back
            // to scanning assemblies.
            if (TryInstallTypeCache())
            {
                SetState(new Applying());
            }
            else
            {
                SetState(new Loading());
            }
        }

        #region Load Types Cache

        private readonly Lazy<Type> _typecachetype;

        /// <summary>
        /// Loads the typecache class from <see cref="TypeCacheAssemblyName"/>.
        /// </summary>
        private Type ValidateTypeCacheType()
        {
            return Assembly
                .Load(TypeCacheAssemblyName)
                .GetType(TypeCacheClassFullName);
        }

        protected TypeCacheBase? _activetypecache;

        protected sealed override TypeCacheBase? TypeCache => _activetypecache;

        protected Type TypeCacheType => _typecachetype.Value;

        /// <summary>
        /// The generated cache is only tried on runtimes with major version below 5, so on .NET 8
        /// this is always false and resolution uses the preload file or the scan.
        /// </summary>
        protected bool IsTypeCacheSupported => Environment.Version.Major < 5;

        /// <summary>
        /// Attempts to locally activate via
        /// reflection.
        /// </summary>
        /// <returns>true - type table is available and installed, false - otherwise</returns>
        private bool TryInstallTypeCache()
        {
            // Returns false both when the cache is missing and when it exists but generated code
            // is disabled; only the first case logs a missing-file warning.
            var r = false;

            if (IsTypeCacheSupported)
                try
                {
                    // May throw exception (as it should), e.g. file not found etc.
                    var tc = (TypeCacheBase)Activator.CreateInstance(TypeCacheType);

                    if (EnableGeneratedCode)
                    {
                        this._activetypecache = tc;
                        r = true;
                    }
                    else
                    {
                        Warning("W3346-07: PTR typecache found but disabled.");
                    }
                }
                catch (Exception exc)
                {
                    // A missing cache assembly is the common case and gets its own message; every
                    // other failure names the exception type.
                    if (exc is System.IO.FileNotFoundException)
                    {
                        Warning("W3344-56: PTR typecache was not found, rebuild ...", exc);
                    }
                    else
                    {
                        Warning($"W3344-56: PTR typecache installation failed [{exc.GetType().Name}], rebuild ...", exc);
                    }
                }

            return r;
        }

        protected bool TryReadAll(AllTypesEvent e)
        {
            var r = false;

            // Without an installed cache the caller falls back to the tree built during loading.
            if (TypeCache != null)
            {
                e.Result = TypeCache.ReadAll();
                r = true;
            }

            return r;
        }

        protected bool TrySearchCache(TryResolveEvent e)
        {
            var r = false;

            if(TypeCache != null)
            {
                // Optional filter for types:
                if (e.Types != null)
                {
                    new HashSet<Type>(e.Types);
                }

                // Expected: type-arguments without VS-generated parameters and namespace-names in front of name.
                // Example input: "VTable" or "VTable,"
                var suffix = e.Suffix
                    .Split(',', 2, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault()
                    ?? throw new ArgumentException("E2332-08: type-resolver suffix missing.");

                // The optional type filter is applied after the suffix lookup, so the filter only
                // narrows hits and never widens them.
                var suffixhits = TypeCache.LookupSuffix(suffix);

                if (e.Types != null)
                {
                    suffixhits = suffixhits.Where(t => e.Types.Contains(t));
                }

                // Try match type by resolver path
                switch (suffixhits.Count())
                {
                    case 0:
                        // With a filter, a miss is not reported, so a conditional lookup can fail
                        // quietly and the caller continues with the tree search.
                        if (e.Types is null) // When Types are conditional, let it time out.
                            ReportNotFound(suffix);
                        break;

                    case 1:
                        // return unique match
                        e.Result = suffixhits.First();
                        r = true;
                        break;

                    // Two or more hits are an error rather than a guess; the message lists every
                    // candidate so the caller can supply a longer suffix.
                    default:

                        // MARK2255-04: Found multiple results, should be one => report
                        // unique results to tell the developer how to tell the search.
                        throw new InvalidOperationException($"E3344-09: type resolver found multiple matches for suffix {suffix.SQLIDQuote()}: could be one of \n" +
                            string.Join("\n", suffixhits.Select(t => t.AssemblyQualifiedName)) + ".");
                }
            }

            return r;
        }

        #endregion
    }
}
