using System;
using System.Security.Cryptography;

using Common;

using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Network.Logical
{
    /// <summary>
    /// Provides static methods and managers to simplify and standardize
    /// the process of generating, converting, and allocating network addresses.
    /// </summary>
    public static class NetworkAddressManager
    {
        /// <summary>
        /// Applications use this method to register an address validation event handler.
        /// This handler is invoked when an address has a valid and verified signature
        /// chain, but the public key is not trusted by the default key.
        /// The application registers an event handler delegate to decide whether
        /// or not to trust it. It might require a user selection, or look up the address
        /// in a trust database.
        /// </summary>
        public static event AddressValidationEventHandler AddressValidationHandler = null;


        /// <summary>
        /// This function is used as a delegate to interpret "trust" of network addresses based
        /// on the public key. The full set of addresses is provided as arguments.
        /// </summary>
        /// <param name="sender">Unused event handler property.</param>
        /// <param name="key">Public key presented with this LNA.</param>
        /// <param name="networkname">Network name, supposedly, of this LNA.</param>
        internal static bool ValidateNetworkAddressTrust(object sender, CubeNetPublicKeyInfo key, string networkname)
        {
            // Starts as accepted, so a key that differs from the default key is still accepted
            // when no handler is registered.
            bool valid = true;

            // Does the address match the default key?
            if (Security.DefaultKey?.KeyIdentifier != key.KeyIdentifier)
            {
                // Prompt user for trust as unknown address
                AddressValidationEventArgs e;
                // Copying the event to a local first means a handler removed on another thread
                // between the null check and the call cannot cause a null invocation.
                AddressValidationEventHandler eventhandler = AddressValidationHandler;

                if (eventhandler != null)
                {
                    e = new AddressValidationEventArgs(key, networkname);
                    // The sender is passed as null. Every handler in the chain shares one args
                    // object, so IsAccepted holds whatever the last handler left in it.
                    eventhandler.Invoke(default, e);
                    valid = e.IsAccepted;
                }
            }

            return valid;
        }


        /// <summary>
        /// Represents the current security provider.
        /// This is initialized lazily on first use or can be set by the client.
        /// </summary>
        private static readonly Lazy<ISecurityProvider> _security;

        /// <summary>
        /// Represents the current NetworkAddress manager singleton instance.
        /// </summary>
        private static readonly Lazy<IAddressManager> _addressmanager;

        private static Random _random = new Random();


        /// <summary>
        /// Provides a static accessor to the current data
        /// security provider used for public keys.
        /// </summary>
        public static ISecurityProvider Security => _security.Value;

        /// <summary>
        /// Provides a static accessor to the current NetworkAddress manager provider
        /// used to convert and allocated network addresses.
        /// </summary>
        public static IAddressManager AM => _addressmanager.Value;

        /// <summary>
        /// Type static constructor that initializes the two lazy objects in this class.
        /// </summary>
        static NetworkAddressManager()
        {
            // Lazy with the default mode runs each factory once, even on concurrent first access.
            _security = new Lazy<ISecurityProvider>(CreateDefaultSecurityProvider);
            // CreateAddressManager reads Security, so the first access to AM also creates the
            // security provider.
            _addressmanager = new Lazy<IAddressManager>(CreateAddressManager);
        }


        /// <summary>
        /// Evaluates to true when trace diagnostics for this type are active.
        /// </summary>
        public static bool Verbose 
        { 
            // Checked on each read, so turning tracing on or off at runtime takes effect at once.
            get => ClassTrace.IsTraceEnabled(typeof(NetworkAddressManager));
        }


        /// <summary>
        /// Emits the given message if the specified condition is true.
        /// </summary>
        /// <param name="condition">Condition that determines whether the message is shown.</param>
        /// <param name="message">Message to include in the trace output when the condition is met.</param>
        private static void Trace(bool condition, string message)
        {
            if (condition)
            {
                // Log output is only built when the condition holds. Callers pass Verbose.
                Log.CreateDebug()
                   .WithHeader("[{0,-30}] {1}", nameof(NetworkAddressManager), message)
                   .Submit();
            }
        }

        /// <summary>
        /// Creates the default security provider.
        /// </summary>
        /// <returns>Returns the new security provider.</returns>
        private static ISecurityProvider CreateDefaultSecurityProvider()
        {
            return CubeNetSecurityFactory.CreateProvider();
        }

        /// <summary>
        /// Creates the address manager using the current security provider.
        /// </summary>
        /// <returns>Returns the new address manager.</returns>
        private static IAddressManager CreateAddressManager()
        {
            return new AddressManager(Security);
        }


        /// <summary>
        /// Generates a random network segment name for a given prefix.
        /// </summary>
        public static string GetRandomNetworkName(string prefix)
        {
            int result;
            byte[] buffer = new byte[4];

            // Draws from a cryptographic generator, so names cannot be predicted from earlier
            // ones.
            RandomNumberGenerator.Create().GetBytes(buffer);
            // The modulo keeps the value in 0 to 999999.
            result = (int)(BitConverter.ToUInt32(buffer, 0) % 1000000);

            // D4 pads to at least four digits, so names vary in length. For example, prefix "B"
            // with 42 gives "B0042", and with 123456 gives "B123456".
            return $"{prefix}{result:D4}";
        }

        /// <summary>
        /// Allocates a network server address.
        /// </summary>
        /// <returns>Returns the network address if successful.</returns>
        public static NetworkAddress AllocateAddress(string prefix = "B")
        {
            string networkname = GetRandomNetworkName(prefix);

            // No key is supplied, so the address manager decides what key material backs the
            // address.
            NetworkAddress address = AM.Compute(networkname, default);

            Trace(Verbose, "M4049-04: address " + address + " allocated (" + networkname + ").");

            return address;
        }

        /// <summary>
        /// Computes and returns a network address derived
        /// from an optionally supplied network segment name
        /// and public key.
        /// </summary>
        /// <param name="networkname">Optional network segment name.</param>
        /// <param name="key">Optional public key.</param>
        /// <returns>It returns the computed network address.</returns>
        public static NetworkAddress ComputeAddress(string networkname, object key = null)
        {
            // Generate a random network name when not supplied

            networkname = networkname ?? GetRandomNetworkName("X");

            // Compute the network address using the network manager

            return AM.Compute(networkname, key);
        }
        
        /// <summary>
        /// Computes and returns a network address based on the
        /// network name and public key described by the subject.
        /// </summary>
        /// <param name="subject">Subject holding the network name and public key.</param>
        /// <returns>It returns the computed network address.</returns>
        public static NetworkAddress ComputeAddress(Subject subject)
        {
            return AM.Compute(subject.NetworkName, subject.PublicKey);
        }


        /// <summary>
        /// Builds a certificate for the address's own key. The private key is required because that
        /// same key is handed to the provider to issue the certificate.
        /// </summary>
        public static CubeNetCertificate CreateCertificate(NetworkAddress address, bool disabled = false)
        {
            CubeNetPublicKeyInfo publickey = address.PublicKey;
            CertificateDisposition disposition = disabled ? CertificateDisposition.Disabled : CertificateDisposition.Active;
            Subject subject = new Subject(address.NetworkName, publickey);

            if (!publickey.HasPrivateKey)
            {
                // Fails before the provider is called, so no certificate is ever produced for a
                // key without its private part.
                throw new InvalidOperationException("E5198-05: LNA " + address + " private key required.");
            }

            return Security.CreateCertificate(publickey, subject, disposition, null);
        }


        /// <summary>
        /// Create a self-signed certificate using this network address.
        /// </summary>
        /// <param name="networkname">Network address for this certificate.</param>
        /// <param name="key">Optional key material.</param>
        /// <returns>Returns the new certificate instance.</returns>
        public static CubeNetCertificate CreateCertificate(string networkname, object key = null)
        {
            // A null networkname gets a random "X" name, so each such call yields a certificate
            // for a new address.
            return CreateCertificate(ComputeAddress(networkname, key), false);
        }


        public static NetworkAddress LoadAddress(object argument)
        {
            // The address manager alone decides how the argument is interpreted.
            return AM.Load(argument);
        }


        /// <summary>
        /// Validates a <see cref="NetworkAddress"/> and throws
        /// a <see cref="NetworkAddressRequiredException"/> if the
        /// address is null.
        /// </summary>
        /// <param name="address">The <see cref="NetworkAddress"/> to validate.</param>
        /// <returns>It returns the validated <see cref="NetworkAddress"/>.</returns>
        /// <exception cref="NetworkAddressRequiredException">Thrown whenever the network address is null.</exception>
        public static NetworkAddress ValidateAddress(NetworkAddress address)
        {
            if (address == null)
            {
                throw new NetworkAddressRequiredException("E3964-11: network address required.");
            }

            // Returns the same instance so the check can be used inline in expressions.
            return address;
        }
    }
}
