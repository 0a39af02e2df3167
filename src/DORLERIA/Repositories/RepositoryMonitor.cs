/*
 * Tracks one session monitor for each pair of user and repository location, so the same repository
 * can be monitored separately for different security contexts. GetEntry is the single path to the
 * monitor map: it builds a "user@location" key, and under a lock it either finds the monitor or,
 * when asked to, creates it. Enlist, Connect, GetMonitorStatus and GetManifest create monitors on
 * demand, while Expire and Disconnect only act on existing ones. ReadMonitors first enlists every
 * non-local repository known to the shared RepositoryManager, then filters a snapshot and gathers
 * the statuses concurrently.
 */
using DORLERIA.Diagnostics;
using DORLERIA.Manifest;
using DORLERIA.Repositories.Data;
using Common;
using Common.Stateful;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Repositories
{
    public class RepositoryMonitor : StatefulObject, IRepositoryMonitor
    {
        private readonly Dictionary<string, RepositorySessionMonitor> _monitors;

        public ICollectionManager Collections { get; }

        protected RepositoryManager Manager
        {
            get { return RepositoryManager.Instance; }
        }

        public IRepositoryPreferences Preferences
        {
            get { return this.Collections.TryGetService<IRepositoryPreferences>(); }
        }

        public ISecurityContext Security
        {
            get { return this.Collections.DefaultSecurity; }
        }

        public RepositoryMonitor(ICollectionManager workspace)
        {
            // Preferences and the default security context both come from this collection manager,
            // so it must not be null.
            this.Collections = workspace ?? throw new ArgumentNullException(nameof(workspace));
            this._monitors = new Dictionary<string, RepositorySessionMonitor>();
        }

        protected bool Verbose
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(RepositoryMonitorVerboseTraceFlag));
            }
        }

        public void Enlist(IRepositoryLocator repository)
        {
            this.GetEntry(repository, this.Security);
        }

        public void Enlist(IEnumerable<IRepositoryLocator> locators)
        {
            foreach (var r in locators)
            {
                this.Enlist(r);
            }
        }

        public Task<RepositoryMonitorStatus> GetMonitorStatus(IRepositoryLocator repository, ISecurityContext security = null, bool nocache = false)
        {
            var entry = this.GetEntry(repository, security, true);
            return entry.GetStatus(nocache);
        }

        public Task<IManifestEntry> GetManifest(IRepositoryLocator repository)
        {
            // Passing null security means GetEntry uses the default security, so this reads the
            // default user's monitor.
            var entry = this.GetEntry(repository, null, true);
            return entry.GetManifest();
        }

        public async Task<RepositoryMonitorStatus[]> ReadMonitors(RepositoryMonitorQueryParameters p = null)
        {
            RepositorySessionMonitor[] monitors;

            // Makes sure every repository registered in the manager has a monitor under the
            // default security before filtering.
            this.PopulateMonitors();
            lock (this._monitors)
            {
                IEnumerable<RepositorySessionMonitor> query = this._monitors.Values;
                var foruser = p?.ForUserName;
                if (foruser != null)
                {
                    query = query.Where(r => r.UserName == foruser);
                }
                if (p?.LocationFilter != null)
                {
                    query = query.Where(r => p.LocationFilter(r.Repository));
                }
                // When p is null or IncludeDisabled is not set, disabled monitors are left out.
                if (!(p?.IncludeDisabled ?? false))
                {
                    query = query.Where(r => r.IsEnabled);
                }
                monitors = query.ToArray();
            }

            // The statuses are awaited after the lock is released; a null p means all enabled
            // monitors are returned.
            return await Task.WhenAll(monitors.Select(m => m.GetStatus(false)));
        }

        public void Expire(IRepositoryLocator repository, ISecurityContext security = null)
        {
            security = security ?? this.Security;
            // With createif false, expiring a repository that has no monitor does nothing instead
            // of creating one.
            var entry = this.GetEntry(repository, security, false);
            if (entry != null)
            {
                entry.Expire();
            }
        }

        public void Connect(IRepositoryLocator repository, ISecurityContext security = null)
        {
            security = security ?? this.Security;
            var entry = this.GetEntry(repository, security);
            entry.SetShouldConnect(true);
        }

        public void Disconnect(IRepositoryLocator repository, ISecurityContext security = null)
        {
            security = security ?? this.Security;
            var entry = this.GetEntry(repository, security, false);
            entry?.SetShouldConnect(false);
        }

        private void PopulateMonitors()
        {
            foreach (var locator in this.Manager.GetRepositories())
            {
                this.GetEntry(locator);
            }
        }

        private RepositorySessionMonitor GetEntry(IRepositoryLocator repository, ISecurityContext security = null, bool createif = true)
        {
            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }
            security = security ?? this.Security;

            var key = this.BuildKey(repository, security);
            RepositorySessionMonitor result;

            lock (this._monitors)
            {
                // When the key is missing and createif is false, result stays null and null is
                // returned.
                if (!this._monitors.TryGetValue(key, out result) && createif)
                {
                    result = new RepositorySessionMonitor(this, repository, security);
                    this._monitors.Add(key, result);
                    this.Trace(Verbose, $"M4639-03: repository {repository.Location.Quote()} monitor {key.Quote()} added.");
                }
            }

            return result;
        }

        private string BuildKey(IRepositoryLocator repository, ISecurityContext security)
        {
            security = security ?? this.Security;
            return $"{(security != null ? security.UserName : null) ?? "anonymous"}@{repository.Location}";
        }

    }
}
