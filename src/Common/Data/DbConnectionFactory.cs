/*
 * Keeps a process-wide, lock-guarded registry of database providers by name, ignoring case, and
 * turns connection strings into bindings for them. A connection string's Provider entry picks the
 * registered descriptor, defaulting to MSSQL, and is stripped before the rest reaches the driver.
 * The binding then supplies connection factories, command contexts and schema hosts. Providers
 * must be registered, for example by the detector, before any lookup, or GetBinding throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Common.Data
{
    public static class DbConnectionFactory
    {
        public static string[] Providers
        {
            // Returns a copy of the names, so callers can enumerate it while registration
            // continues.
            get { lock (_providers) return _providers.Keys.ToArray(); }
        }

        static DbConnectionFactory()
        {
            _providers = new Dictionary<string, ProviderDescriptor>(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Example: "Provider=PGSQL;Host=db" selects the PGSQL descriptor and passes the remaining
        /// pairs, without Provider, to its factory.
        /// </summary>
        public static DatabaseBinding GetBinding(string connectionstring)
        {
            ProviderDescriptor descriptor;
            DatabaseBinding output = new();
            var cs = new NameValueParser('=', ';').Parse(connectionstring);
            string provider = cs["Provider"] ?? "MSSQL";
            cs.Remove("Provider");
            connectionstring = cs.ToAttributeList(";");
            lock (_providers)
            {
                if (_providers.TryGetValue(provider, out descriptor))
                {
                    // The delegate captures the descriptor found now, so a later re-registration
                    // of the provider does not change bindings already handed out.
                    output.Factory = () => descriptor.Factory(connectionstring);
                    output.ConnectionClassType = descriptor.ConnectionType;
                    output.SchemaHostType = descriptor.SchemaHostType;
                    output.Provider = provider;
                }
                else
                {
                    throw new NotSupportedException("E4820-12: database provider " + provider.CQuote() + " was not supported.");
                }
            }

            output.ConnectionString = connectionstring;
            return output;
        }

        public static DbCommandContext Open(string connectionstring)
        {
            // The returned context owns the connection and disposes it along with itself.
            return new DbCommandContext(GetBinding(connectionstring).Factory(), true);
        }

        public static DbCommandContext OpenContext(this DatabaseBinding binding)
        {
            return new DbCommandContext(binding.Factory(), true);
        }

        /// <summary>
        /// Blank strings are rejected here before parsing; an unknown provider still throws from
        /// GetBinding.
        /// </summary>
        public static Func<IDbConnection> GetConnectionFactory(string connectionstring)
        {
            if (string.IsNullOrWhiteSpace(connectionstring))
            {
                throw new ArgumentException("E4887-26: connection string required.");
            }
            return GetBinding(connectionstring).Factory;
        }

        public static ISqlSchemaHost GetSchemaHost(this DatabaseBinding binding)
        {
            if (null == binding.SchemaHostType)
            {
                throw new NotSupportedException("E5013-06: database schema host for provider " + binding.Provider.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " unavailable.");
            }
            // The schema host type needs a public constructor taking the Provider-free connection
            // string, as MsSqlSchemaHost has.
            return (ISqlSchemaHost)Activator.CreateInstance(binding.SchemaHostType, binding.ConnectionString);
        }

        public static void RegisterProvider(string provider, Type connectiontype, Type schemahosttype, Func<string, IDbConnection> connectionfactory)
        {
            ProviderDescriptor pd = new ProviderDescriptor();
            pd.ConnectionType = connectiontype; pd.SchemaHostType = schemahosttype;
            pd.Factory = connectionfactory;
            lock (_providers)
            {
                // Registering a name again replaces its earlier descriptor.
                _providers[provider] = pd;
                if (ClassTrace.IsTraceEnabled(typeof(DbConnectionFactory)))
                {
                    Log.Create(LogSeverity.forward).WithHeader("U4826-02: database provider " + provider + " registered:").WithFormattedData(pd).Submit();
                }
            }
        }

        /// <summary>
        /// After this, every GetBinding call fails until providers are registered again.
        /// </summary>
        public static void ClearRegisteredProviders()
        {
            lock (_providers)
            {
                _providers.Clear();
            }
        }

        private class ProviderDescriptor
        {
            internal Type ConnectionType;
            internal Type SchemaHostType;
            internal Func<string, IDbConnection> Factory;
        }

        private static readonly Dictionary<string, ProviderDescriptor> _providers;
    }
}
