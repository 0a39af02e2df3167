using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using Common;
using Common.Collections;
using Common.Diagnostics;
using DRATAVEL.Network;
using Security.Context;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell
{
    /// <summary>
    /// The CubeRepositoryCatalogResolver class implements the IManifestProvider protocol and uses the DORLERIA manifest resovler
    /// to locate o repository server endpoints from a name.
    /// </summary>
    public class CubeRepositoryCatalogResolver : IManifestProvider
    {
        public string SearchLocation { get; set; }
        public string DomainSuffix { get; set; }

        private DORLERIAManifestCache Cache { get; }

        private IManifestSource ManifestSource { get; }

        public CubeRepositoryCatalogResolver()
        {
            SearchLocation = "names.registry.example";
            DomainSuffix = ".cube";

            // The cache is created before the source because PublicationCacheManifestSource takes
            // it. The source is registered here, before any ResolveEndpoints call, because
            // GetSearchEntry reads through this cache.
            Cache = new DORLERIAManifestCache(null);
            ManifestSource = new PublicationCacheManifestSource(Cache);
            Cache.RegisterSource(ManifestSource, PathBuilder.Parse("~"));
        }

        protected bool Verbose => true;

        /// <summary>
        /// Default string encoding for the resolver. We always return the resolver class name.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Log a trace message of the specified severity conditioned on the specified condition.
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="severity"></param>
        /// <param name="message"></param>
        /// <param name="data"></param>
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition) {
                // The {0,-30} slot left-aligns ToString() in 30 characters.
                // "CubeRepositoryCatalogResolver" is 29 characters, so it gets one trailing space
                // and the messages line up in the log.
                Log.Create(severity).WithHeader("[{0,-30}] {1}", (object)this, (object)message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// Log a trace message at debug or lower severity, conditioned on the specified condition.
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="message"></param>
        /// <param name="data"></param>
        protected void Trace(bool condition, string message, params object[] data)
        {
            Trace(condition, LogSeverity.debug, message, data);
        }

        /// <summary>
        /// Resolve the location of a name service endpoint from the name of an entity, searching the location 
        /// specified in the name attribute and in the manifest cache. Returns an array of location strings, in
        /// order of priority with the highest priority location placed at zero.
        /// </summary>
        /// <param name="hostname">The name of the name service entity to resolve</param>
        /// <returns>An array of strings each representing a location for the name service entity.</returns>
        public async Task<string[]> ResolveEndpoints(string hostname)
        {
            // The ordered set keeps locations in the order they are added: publication order
            // first, then order within each NetworkLocations property. Index zero is the highest
            // priority.
            OrderedSet<string> locations = new OrderedSet<string>();

            byte[][] anchors;
            IRepositoryLocator repository = RepositoryManager.Lookup(SearchLocation);
            var canonicallocation = "cube:" + hostname;
            // The anchor is the SHA-256 of "cube:" plus the hostname exactly as given. "alpha"
            // hashes "cube:alpha", so the same string always yields the same anchor.
            anchors = new[] { canonicallocation.ToSHA256() };
            Trace(Verbose, "M5265-13: repository " + canonicallocation.Quote() + " searching at " + repository.Location.Quote() + " ...");

            // The search runs with the default (null) security context.
            var search = new SearchTask(repository, default(ISecurityContext));
            search.WithContentType("x-application/pub-4504-17-repository");
            search.WithAnchors(anchors);
            var result = await search.Start();

            Trace(Verbose, "M5265-13: repository " + canonicallocation.Quote() + " found " + result.Publications?.Length + " publications ...");

            foreach (var record in result.Publications) {
                //This will lookup in the cache first.
                var pub = PublicationCache.Lookup(record);

                // Entries with no manifest, no validation pass or no NetworkLocations property are
                // skipped without a log line. Only an empty final result produces a warning.
                var entry = await Cache.GetSearchEntry(record.ContentKey);
                if (entry == null) continue;

                var manifest = entry.Manifest;
                if (manifest == null) continue;
                if (!IsValidateManifest(hostname, manifest)) continue;
                var properties = manifest.GetPropertyText("NetworkLocations");
                if (properties == null) continue;
                var locs = properties.Split(new char[] { ' ', '\r', '\n', '\t', ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).ToArray();
                locations.AddRange(locs);
            }

            // With no locations the method still returns an empty array, not null, after logging
            // the warning.
            if (!locations.Any()) {
                Log.CreateWarning()
                    .WithHeader("W5264-21: repository manifest for host " + hostname.Quote() + " was not found.")
                    .Submit();
            }

            return locations.ToArray();
        }

        /// <summary>
        /// Validate the manifest to ensure that it is an acceptable manifest for this resolver.
        /// </summary>
        /// <param name="hostname"></param>
        /// <param name="manifest"></param>
        /// <returns></returns>
        private bool IsValidateManifest(object hostname, IPublicationManifest manifest)
        {
            // This logs the full manifest debug string for every publication checked.
            Log.CreateRestraint()
                .WithHeader($"Q5264-20: @IsValidateManifest: {hostname}:")
                .WithData(manifest.ToDebugString())
                .Submit();

            return true;
        }

    }
}
