/*
 * Finds which database drivers can be loaded in this process and registers each one found with
 * DbConnectionFactory. A fixed list of candidates is tried in order the first time DetectDrivers
 * runs. Each candidate resolves its connection, schema host and optional installer types, runs the
 * installer if one exists, and registers a factory that opens connections of its type. Failures on
 * one candidate are caught so the others still get tried, and they are logged only when Verbose is
 * set.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace Common.Data
{
    public static class DbProviderDetector
    {
        /// <summary>
        /// When set, per-candidate failures, a missing schema host and the list of detected drivers
        /// are logged; the no-driver warning is logged either way.
        /// </summary>
        public static bool Verbose
        {
            get;
            set;
        }

        private static void Trace(string message)
        {
            Trace(true, LogSeverity.debug, message, Array.Empty<object>());
        }

        private static void Warning(string message, params object[] data)
        {
            Trace(true, LogSeverity.warning, message, data);
        }

        private static void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader(message).WithData(data).Submit();
            }
        }

        public static void DetectDrivers()
        {
            // Reading the lazy value runs detection once; later calls return without trying the
            // candidates again.
            _ = _driversdetected.Value;
        }

        private class DriverCandidate
        {
            public string Provider;
            public string DisplayName;
            public string AssemblyName;
            public string ConnectionClassName;
            public string SchemHostClassName;
            public bool UseGAC;
            public bool MayBeInline;
            public string InstallerClassName;

            /// <summary>
            /// Returns true only when the candidate was registered; every failure, including thrown
            /// load errors, ends in false.
            /// </summary>
            public bool TryDetect()
            {

                bool detected = false;

                try
                {
                    Type ctype = null, shtype = null;
                    (ctype, shtype, Type itype) = GetDriverRuntimeTypes();
                    if (null == ctype)
                    {
                        throw new NotSupportedException("E4887-22: database provider " + Provider.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " connection class  " +
                            ConnectionClassName.SQLIDQuote() + " was not specified.");
                    }
                    // An installer type, when found, must run successfully before the provider is
                    // registered.
                    if (null != itype)
                    {
                        if (!TryInstall(itype))
                        {
                            throw new NotSupportedException("M5013-08: database provider " + Provider.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " installation unsuccessful.");
                        }
                    }
                    // A missing schema host does not stop registration; GetSchemaHost on such a
                    // binding throws later.
                    if (null == shtype && Verbose)
                    {
                        Warning("M5013-08: database provider " + Provider.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " schema installer unavailable.");
                    }
                    // Each connection the registered factory returns is already open; see
                    // CreateConnection.
                    DbConnectionFactory.RegisterProvider(Provider, ctype, shtype, cs => CreateConnection(ctype, cs));
                    detected = true;
                }
                catch (Exception exc)
                {
                    if (Verbose)
                    {
                        Warning("W4887-21: database provider " + Provider.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " is NOT available: " + exc.Message, exc);
                    }
                }

                return detected;
            }

            protected virtual (Type connection, Type schemahost, Type installer) GetDriverRuntimeTypes()
            {
                // Assembly.Load throws when the assembly cannot be found, which TryDetect treats
                // as the driver being absent; a type name not in the assembly yields null instead.
                Assembly a = Assembly.Load(AssemblyName);
                Type ctype = a.GetType(ConnectionClassName);
                Type shtype = ((null != SchemHostClassName) ? a.GetType(SchemHostClassName) : null);
                Type itype = ((null != InstallerClassName) ? a.GetType(InstallerClassName) : null);
                return (ctype, shtype, itype);
            }

            /// <summary>
            /// Creates the installer with its parameterless constructor and calls its public
            /// Install method with no arguments; any failure is logged as a warning and reported as
            /// false.
            /// </summary>
            protected virtual bool TryInstall(Type installertype)
            {
                bool success = false;

                try
                {
                    object installer = Activator.CreateInstance(installertype);
                    var mi = installer.GetType().GetMethod("Install");
                    if (null != mi)
                    {
                        mi.Invoke(installer, Array.Empty<object>());
                        success = true;
                    }
                    else
                    {
                        throw new ArgumentException("E5141-05: installer specified but Install() method was not found.");
                    }
                }
                catch (Exception exc)
                {
                    Log.CreateWarning().WithHeader("W5141-04: database provider " + Provider.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " installation failed:").WithExceptionData(exc).Submit();
                }

                return success;
            }
        }

        private class MsSqlDriverCandidate : DriverCandidate
        {
            /// <summary>
            /// The SQL Server types are referenced directly, so this candidate needs no assembly
            /// loading and has no installer.
            /// </summary>
            protected override (Type connection, Type schemahost, Type installer) GetDriverRuntimeTypes()
            {
                System.Type ctype = typeof(SqlConnection), shtype = typeof(MsSqlSchemaHost), itype = null;
                return (ctype, shtype, itype);
            }
        }

        private class VdbDriverCandidate : DriverCandidate
        {
            protected override (Type connection, Type schemahost, Type installer) GetDriverRuntimeTypes()
            {
                // When the assembly cannot be loaded by name, the types are looked up by name
                // through Type.GetType instead.
                try
                {
                    return base.GetDriverRuntimeTypes();
                }
                catch (Exception)
                {
                    // try reflection
                    return (
                        Type.GetType(ConnectionClassName), Type.GetType(SchemHostClassName),
                        Type.GetType(InstallerClassName)
                        );
                }
            }
        }

        /// <summary>
        /// Candidates are tried in array order, and each detected one registers under its own
        /// Provider name.
        /// </summary>
        private static readonly DriverCandidate[] Candidates =
            [
            new MsSqlDriverCandidate
            {
                Provider = "MSSQL",
                DisplayName = "Microsoft SQL Server",
                UseGAC = true
            },
            new VdbDriverCandidate
            {
                Provider = "VDB",
                DisplayName = "SQL2DB",
                AssemblyName = "sql2db.engine",
                ConnectionClassName = "SQL2DB.Client.VdbConnection",
                SchemHostClassName = "SQL2DB.Client.VdbSchemaHost",
                InstallerClassName = "SQL2DB.Client.VdbLibraryInstaller",
                MayBeInline = true
            },
            new DriverCandidate
            {
                Provider = "PGSQL",
                DisplayName = "PostgreSQL",
                AssemblyName = "Npgsql",
                ConnectionClassName = "Npgsql.NpgsqlConnection"
            },
        ];

        /// <summary>
        /// Needs a public parameterless constructor on the connection type; the connection is
        /// opened before it is returned, so a bad connection string fails here.
        /// </summary>
        private static IDbConnection CreateConnection(Type ctype, string cs)
        {
            IDbConnection c = (IDbConnection)Activator.CreateInstance(ctype);
            c.ConnectionString = cs;
            c.Open();
            return c;
        }

        /// <summary>
        /// Lazy's default mode runs detection only once, even when several threads ask at the same
        /// time.
        /// </summary>
        private static Lazy<DriverCandidate[]> _driversdetected = new(() => ValidateDrivers().ToArray());

        private static System.Collections.Generic.IEnumerable<DriverCandidate> ValidateDrivers()
        {
            // ToList runs TryDetect on every candidate right away, so each one is registered or
            // rejected here.
            var detected = Candidates.Where(c => c.TryDetect()).ToList();
            if (detected.Any())
            {
                Trace(Verbose, LogSeverity.debug, "M5141-07: database drivers available: " + detected.Select(c => c.Provider).ToSeparatorList() + ".");
            }
            else
            {
                // Logged whether or not Verbose is set.
                Warning("W5141-07: database drivers are NOT available.");
            }
            return detected;
        }
    }
}
