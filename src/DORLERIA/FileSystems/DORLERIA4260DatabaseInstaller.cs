using Common.Data;
using DORLERIA.Database;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Common;

namespace DORLERIA.FileSystems
{
    /// <summary>
    /// F4260: database install.
    /// This class is responsible for installing schema objects from <see cref="DORLERIADatabaseSchema"/>.
    /// </summary>
    public static class DORLERIA4260DatabaseInstaller
    {
        /// <summary>
        /// Memoization map keyed by connection string.
        ///
        /// • Map value type: CsEntry.
        /// • Key: connection string.
        /// • Lock partition strategy: single global lock for all dictionary operations.
        /// • No automatic eviction/TTL.
        /// </summary>
        private static readonly Dictionary<string, CsEntry> _installmap = new();

        /// <summary>
        /// Per-connection memoized state for schema install.
        /// A lazy backing value runs the install at most once per entry.
        /// </summary>
        private class CsEntry
        {
            public CsEntry(DatabaseBinding binding)
            {
                Binding = binding;
                _result = new Lazy<SqlSchemaInstallerResult>(() =>
                {
                    return InstallWork(Binding);
                });
            }

            private readonly Lazy<SqlSchemaInstallerResult> _result;

            public DatabaseBinding Binding { get; }

            /// <summary>
            /// The Lazy uses its default thread-safe mode, so concurrent callers on one entry block
            /// until a single InstallWork run finishes. If that run throws, the exception is cached
            /// and rethrown on every later read, so a failed connection is not retried until Clear
            /// drops the entry.
            /// </summary>
            public SqlSchemaInstallerResult InstallResult => _result.Value;
        }

        /// <summary>
        /// Evaluated on every call, so toggling trace takes effect without restarting.
        /// </summary>
        private static bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIA4260DatabaseInstaller));

        private static void Trace(
            bool condition,
            LogSeverity severity,
            string message,
            params object[] data)
        {
            if (condition)
            {
                Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", nameof(DORLERIA4260DatabaseInstaller), message)
                    .WithData(data)
                    .Submit();
            }
        }

        /// <summary>
        /// Resolve the schema host for the specified binding and run schema install.
        ///
        /// Returns false only when no installable host is available for the binding provider
        /// (SchemaHostType is null). Returns true once InstallResult is available.
        /// </summary>
        public static bool Install(DatabaseBinding binding)
        {
            bool installable = false;

            if (binding.SchemaHostType is not null)
            {
                // Install exceptions propagate from here, so true is returned only after a
                // successful result exists.
                _ = GetEntry(binding).InstallResult;
                installable = true;
            }
            else
            {
                Trace(true, LogSeverity.warning, $"M4820-13: schema host unavailable for provider {binding.Provider}.");
            }

            return installable;
        }

        /// <summary>
        /// Clear install map. Intended for tests.
        /// </summary>
        public static void Clear()
        {
            lock (_installmap)
            {
                // Callers already holding an entry keep its result. Only requests made after this
                // point install again.
                _installmap.Clear();
            }
        }

        private static SqlSchemaInstallerResult InstallWork(DatabaseBinding binding)
        {
            SqlSchemaInstallerResult installerResult;

            try
            {
                installerResult = new SqlSchemaInstaller(DbConnectionFactory.GetSchemaHost(binding)).Install(new DORLERIADatabaseSchema());

                Trace(
                    Verbose,
                    LogSeverity.debug,
                    $"M4260-11: schema validation completed:",
                    installerResult.ToDebugString());
            }
            catch (Exception thrown)
            {
                Trace(
                    true,
                    LogSeverity.warning,
                    $"W5011-02: schema validation error:",
                    binding.ToDebugString(),
                    thrown);

                // Rethrown after logging so callers, and the cached Lazy, see the original stack
                // trace.
                throw thrown.PreserveStackTrace();
            }

            return installerResult;
        }

        /// <summary>Gets or creates endpoint entry keyed by ConnectionString.</summary>
        private static CsEntry GetEntry(DatabaseBinding binding)
        {
            // A null connection string makes the dictionary lookup throw ArgumentNullException.
            string endpoint = binding.ConnectionString;
            CsEntry entry;

            // The lock guards only the dictionary. The install itself runs later through the Lazy,
            // outside this lock, so a slow install on one connection does not block the others.
            lock (_installmap)
            {
                if (!_installmap.TryGetValue(endpoint, out entry))
                {
                    // The entry keeps the first binding seen for this connection string. Later
                    // bindings with the same string reuse its result even if their other
                    // properties differ.
                    entry = new(binding);
                    _installmap.Add(endpoint, entry);
                }
            }

            return entry;
        }
    }
}
