using Common;
using MIF.Data;
using System;
using System.Collections.Generic;

namespace MIF.Monitor
{
    /// <summary>Models the network layer as a family of network technologies.</summary>
    public class MIAdapterFactory
    {
        /// <summary>The singleton instance of the <see cref="MIAdapterFactory"/> class.</summary>
        public static readonly MIAdapterFactory Instance = new MIAdapterFactory();

        /// <summary>Describes a function that can return an appropriate <see cref="IMIEnumerator"/> instance for the given scheme
        /// and parameters provided.</summary>
        /// <param name="uri">The <see cref="Uri"/> containing the data required to create and open the appropriate driver.</param>
        /// <param name="parameters">The remote aspects of the <see cref="IMIEnumerator"/> instance that is being opened.</param>
        /// <returns>Returns the new <see cref="IMIEnumerator"/> instance created.</returns>
        public delegate IMIEnumerator
        AdapterFactory(Uri uri, MIAdapterParameters parameters);

        /// <summary>
        /// Maps a URI scheme to the factory that builds its adapter; every access is made under a
        /// lock on this dictionary.
        /// </summary>
        private readonly Dictionary<string, AdapterFactory> _factories;

        public
        MIAdapterFactory() : base() => _factories = new Dictionary<string, AdapterFactory>();

        protected void
        Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(LogSeverity.debug).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        /// <summary>Registers an <see cref="AdapterFactory"/> handler</summary>
        /// <param name="scheme">The network scheme to register the handler for.</param>
        /// <param name="factory">The handler to register.</param>
        public void
        RegisterDriver(string scheme, AdapterFactory factory)
        {
            lock (_factories)
            {
                // Registering a scheme a second time replaces the earlier factory instead of
                // throwing.
                _factories[scheme] = factory;
            }
        }

        /// <summary>Creates a new <see cref="IMIEnumerator"/> instance for the given structure.</summary>
        /// <param name="uri">The remote interface description structure containing the information needed to create the instance.</param>
        /// <returns>Returns the new <see cref="IMIEnumerator"/> instance.</returns>
        /// <exception cref="NotSupportedException">Thrown when the scheme provided [by the <see cref="Uri.Scheme"/> property] is unsupported.</exception>
        public IMIEnumerator
        CreateDriver(Uri uri, MIAdapterParameters p)
        {
            AdapterFactory af = null;

            lock (_factories)
            {
                // Key matching uses the dictionary's default ordinal comparer; Uri.Scheme comes
                // back lower-case, so schemes registered with upper-case letters are never found.
                _factories.TryGetValue(uri.Scheme, out af);
            }

            if (af == null)
            {
                throw new NotSupportedException("E4865-23: MI network scheme " + uri.Scheme.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
            }

            // A null parameter set is replaced by a fresh default instance, so factories always
            // receive a non-null value.
            p = p ?? new MIAdapterParameters();
            // The factory runs outside the lock, so a slow factory does not hold up registrations
            // or other lookups.
            return af(uri, p);
        }
    }
}
