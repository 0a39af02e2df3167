/*
 * Keeps a lock-guarded registry of logical addresses, each identified by a 32-byte SHA-256 value.
 * That value is hashed from a network name, a tag byte and a public key. Compute, Load and
 * Register all lead to GetEntry. GetEntry creates the AddressEntry the first time a given value
 * appears and returns that same entry on later requests. Compute and certificate registration
 * derive the hash themselves, while Load takes ready-made bytes or Base32 text. Entries stay until
 * Clear, and Addresses hands out a snapshot list.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using System.Linq;
using BRIVOTEC.Security;
using Common;
using BRIVOTEC.Converters;
using BRIVOTEC.Security.Data;
using System.Data.Common;
using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.Network.Logical
{
    public class AddressManager : IAddressManager
    {
        /// <summary>
        /// Keyed by the 32-byte logical address; every member that reads or writes it locks on the
        /// dictionary itself.
        /// </summary>
        private readonly Dictionary<byte[], AddressEntry> _entries;

        protected BRIVOTEC.Security.ISecurityProvider Security { get; }

        public IEnumerable<NetworkAddress> Addresses => GetAddresses();

        public AddressManager(BRIVOTEC.Security.ISecurityProvider security)
        {
            Security = security ?? throw new ArgumentNullException(nameof(security));
            // Arrays use reference equality by default, so the comparer passed here decides
            // whether two separately computed hashes of the same address find the same entry.
            _entries = new Dictionary<byte[], AddressEntry>(comparer: new Common.ByteArrayComparer());
        }

        /// <summary>
        /// Evaluated on every access, so switching tracing on or off takes effect on the next call.
        /// </summary>
        private bool Verbose => ClassTrace.IsTraceEnabled(typeof(AddressManager));

        /// <summary>
        /// Hands out the manager itself and its security provider.
        /// </summary>
        public object GetService(Type stype)
        {
            // The manager is tested before the security provider, so a type both satisfy yields
            // the manager; any other type yields null.
            if (stype.IsInstanceOfType(this))
                return this;
            else if (stype.IsInstanceOfType(Security))
                return Security;
            return null;
        }

        public void Clear()
        {
            lock (_entries)
            {
                _entries.Clear();
            }
        }

        public NetworkAddress Compute(string networkname, object key = null)
        {
            // A null key falls back to the provider's DefaultKey, and the loaded public key info,
            // not the raw argument, is what gets hashed.
            key = key ?? this.Security.DefaultKey;
            BRIVOTEC.Security.CubeNetPublicKeyInfo memorykey = this.Security.LoadPublicKey(key);

            // create the logical address: SHA256 of NetworkName, public key tag and PublicKey
            byte[] lna = ComputeLNA(networkname, memorykey);
            AddressEntry entry = GetEntry(lna);
            // Calling Compute again with the same name and key reaches the same entry and assigns
            // it again.
            entry.Assign(networkname, memorykey);

            if (Verbose)
            {
                Log.Create(LogSeverity.network)
                    .WithHeader("R5217-06: @Compute " + entry + " from " + entry.ToDisplayString())
                    .WithStackTrace()
                    .Submit();
            }
            return entry;
        }

        public NetworkAddress Load(object argument)
        {
            string argument_string = argument as string;
            byte[] lna;

            // Strings are read as Base32 text and byte arrays are used as they are; any other type
            // or null throws, and GetEntry then rejects anything that is not exactly 32 bytes.
            if (argument_string != null)
            {
                lna = Base32Encoding.GetBytes(argument_string);
            }
            else
            {
                byte[] argument_bytes = argument as byte[];
                if (argument_bytes != null)
                {
                    lna = argument_bytes;
                }
                else
                {
                    if (argument != null)
                    {
                        throw new ArgumentException("E4049-02: address argument [" + argument + "] was not accepted.");
                    }
                    else
                    {
                        throw new ArgumentException("E4049-03: address argument required.");
                    }
                }
            }

            // Load never hashes and assigns no name, key or certificate; it only finds or creates
            // the entry for these bytes.
            AddressEntry entry = GetEntry(lna);
            if (Verbose)
            {
                Log.Create(LogSeverity.network)
                    .WithHeader("R5217-06: @Load " + entry + " (" + entry.ToDisplayString() + ")")
                    .WithStackTrace()
                    .Submit();
            }
            return entry;
        }

        public NetworkAddress Register(object argument)
        {
            NetworkAddress entry;

            // Only a CubeNetCertificate is accepted; anything else, including null, throws
            // ArgumentException.
            CubeNetCertificate certificate = argument as CubeNetCertificate;
            if (certificate!=null)
            {
                entry = RegisterCertificate(certificate);
            }
            else
            {
                if (argument != null)
                {
                    throw new ArgumentException("E4073-07: address manager registration argument [" + argument + "] was not accepted.");
                }
                else
                {
                    throw new ArgumentException("E4073-08: address manager registration argument required.");
                }
            }
            return entry;
        }

        private byte[] ComputeLNA(string networkname, object key=null)
        {
            byte[] pubkeybytes = Security.Encode(key, BRIVOTEC.Security.SecurityFormat.SubjectPublicKey);
            // Hash input is the UTF-8 name, the single tag byte 16, then the key encoded as
            // SubjectPublicKey; for the name "a" the input starts 0x61, 0x10 before the key bytes.
            return networkname.ToUTF8()
                .Concat(new byte[] { 16 }, pubkeybytes)
                .ToSHA256();
        }
        private AddressEntry GetEntry(byte[] lna)
        {
            // Enforces the SHA-256 length, so short or long Base32 input or raw bytes fail before
            // the dictionary is touched.
            if (lna.Length != 32)
            {
                throw new ArgumentException("E4048-01: logical address invalid.");
            }

            AddressEntry entry;
            lock (_entries)
            {
                // Lookup and insert share one lock, so two threads asking for the same address at
                // once receive the same entry.
                if (!_entries.TryGetValue(lna, out entry))
                {
                    entry = new AddressEntry(lna);
                    // The caller's array itself becomes the key, so its bytes must stay unchanged
                    // afterwards.
                    _entries.Add(lna, entry);
                }
            }
            return entry;
        }

        private IEnumerable<NetworkAddress> GetAddresses()
        {
            lock (_entries)
            {
                // Copies the values under the lock so callers can enumerate without holding it
                // while entries are added.
                return _entries.Values.ToList();
            }
        }
        private NetworkAddress RegisterCertificate(CubeNetCertificate certificate)
        {
            // compute the address value from the certificate and instantiate the register entry
            Subject subject = certificate.Subject;
            // The address depends only on the subject's name and public key, so a certificate for
            // a name and key already passed to Compute joins that same entry.
            byte[] lna = ComputeLNA(subject.NetworkName, subject.PublicKey);
            AddressEntry entry = GetEntry(lna);

            entry.AddCertificate(certificate);
            return entry;
        }
    }
}
