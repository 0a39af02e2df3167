/*
 * Turns a repository endpoint URI string into a configured client. GetClient first runs a one-time
 * reflective driver registration. It then picks a client interface for the http, https and crrp
 * schemes and instantiates the implementation that ObjectFactory reports for it. Any other scheme
 * is handed to a delegate added through RegisterFactory. The chosen client then receives the
 * credential and the caller's original URI string.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DRATAVEL.Factory;
using DRATAVEL.Serialization;
using Common;

namespace DRATAVEL
{
    public static class DRATAVELFactory
    {
        private const string ContingentManagerTypeName = "BRIVOTEC.Consensus.Client.CubeContingentManager";

        public delegate IBRIRORIOClient ClientFactory(Uri uri, object credential);

        /// <summary>
        /// Keyed by scheme. Lookups use Uri.Scheme, which is lowercase, so a key only matches if it
        /// is registered in lowercase.
        /// </summary>
        private static readonly Dictionary<string, ClientFactory> _factories
            = new Dictionary<string, ClientFactory>();

        /// <summary>
        /// Set before registration runs, so later calls skip registration even if the first attempt
        /// threw.
        /// </summary>
        private static bool _wascutyregistered;

        public static void RegisterFactory(string scheme, ClientFactory factory)
        {
            lock (_factories)
            {
                // Dictionary.Add throws ArgumentException for a scheme that is already present; an
                // existing factory is never replaced.
                _factories.Add(scheme, factory);
            }
        }

        public static ICUBEBinarySerializer GetSerializer()
        {
            return new SELRARIASerializer();
        }

        public static IBRIRORIOClient GetClient(string epuri, object credential = null)
        {
            IBRIRORIOClient factory = null;
            InitializeCubeUnityFactory();
            // Only absolute URIs pass; a relative or malformed string falls through to the
            // ArgumentException below.
            if (Uri.TryCreate(epuri, UriKind.Absolute, out Uri pruri))
            {
                Type t = null;
                Type implementation = null;
                switch (pruri.Scheme)
                {
                    case "http":
                    case "https":
                        t = typeof(ICubeHttpClient);
                        break;
                    case "crrp":
                        t = typeof(ICubeNetClient);
                        
                        break;
                    case "cube":
                        throw new NotSupportedException("E5239-08: TODO: resolve cube scheme!");
                    default:
                        // The built-in cases are matched first, so a factory registered for "http"
                        // or "crrp" is never consulted.
                        if (_factories.TryGetValue(pruri.Scheme, out ClientFactory cf))
                        {
                            factory = CreateFromSchemeFactory(pruri, credential, cf);
                        }
                        else
                        {
                            throw new NotSupportedException("E5166-09: repository endpoint scheme "
                                                            + pruri.Scheme.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) +
                                                            " was not supported.");
                        }

                        break;
                }

                if (null == factory)
                {
                    if (null == (implementation = ObjectFactory.TryGetInstanceType(t)))
                    {
                        throw new NotSupportedException("E5166-10: CUBE driver implementation for " +
                                                        t.Name.SQLIDQuote() + " was not found.");
                    }

                    // Activator.CreateInstance requires the implementation to have a public
                    // parameterless constructor.
                    factory = (IBRIRORIOClient)Activator.CreateInstance(implementation);
                }

                factory.Credential = credential;
                // Stores the caller's string as given, not the parsed and normalized Uri.
                factory.Location = epuri;
            }
            else
            {
                throw new ArgumentException("E5166-08: repository endpoint URI expected.");
            }

            return factory;
        }

        private static IBRIRORIOClient CreateFromSchemeFactory(Uri uri, object credential,
            ClientFactory cf)
        {
            return cf(uri, credential);
        }

        private static void InitializeCubeUnityFactory()
        {
            if (!_wascutyregistered)
            {
                _wascutyregistered = true;
                // If the named type has no public static RegisterDriver method, only a warning is
                // logged and client creation continues.
                var ct = PartialTypeResolver.Resolve(ContingentManagerTypeName, null);
                var cm = ct.GetMethod("RegisterDriver", BindingFlags.Public | BindingFlags.Static);
                if (null != cm)
                {
                    cm.Invoke(null, System.Array.Empty<object>());
                }
                else
                {
                    Log.Warning("W5239-12: driver registration unavailable.");
                }
            }
        }
    }
}
