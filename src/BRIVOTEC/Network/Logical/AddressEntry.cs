/*
 * Holds one logical network address as raw bytes and its Base32 string, along with a network name,
 * a public key and a certificate that are learned later. Assign accepts a name and key only after
 * NetworkAddressManager approves them. It then keeps the existing key unless the new one adds a
 * private key, and it never replaces a certificate-encoded key with a bare subject public key.
 * AddCertificate runs Assign and queues the certificate. The Certificate property resolves lazily
 * to the newest queued certificate and caches it until another one is added.
 */
using BRIVOTEC.Converters;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Network.Logical
{
    using LogSeverity = Common.LogSeverity;

    [ObjectDebugCompact]
    internal class AddressEntry : NetworkAddress
    {
        /// <summary>
        /// Throws ArgumentNullException for a null array. If no certificate is added before
        /// Certificate is first read, the Lazy set up here yields null.
        /// </summary>
        public AddressEntry(byte[] lna) {
            BAddress        = lna ?? throw new ArgumentNullException(nameof(lna));
            SAddress        = BAddress.ToBase32();
            InvalidateCertificate();
        }

        private void InvalidateCertificate() { _certificate = new Lazy<CubeNetCertificate>(ValidateCertificate); }

        /// <summary>
        /// Takes the last certificate added since the previous evaluation and empties the list
        /// under SyncRoot, and the Lazy then caches the result. For example, adding A and then B
        /// before a read yields B and drops A.
        /// </summary>
        private CubeNetCertificate ValidateCertificate() { CubeNetCertificate certificate; lock (SyncRoot) { certificate = _assignedcertificates.LastOrDefault(); _assignedcertificates.Clear(); } return certificate; }

        public override byte[]      BAddress { get; }
        /// <summary>
        /// The Lazy is evaluated at most once per AddCertificate call, so later reads return the
        /// cached certificate without touching the list.
        /// </summary>
        public override CubeNetCertificate?      Certificate { get   => _certificate.Value; }
        public override string?     NetworkName { get   => _networkname; }
        public override CubeNetPublicKeyInfo?    PublicKey { get => _publickey; }
        public override string SAddress { get; }


        private object SyncRoot { get; } = new();
        private List<CubeNetCertificate> _assignedcertificates = new();
        private string? _networkname;
        private CubeNetPublicKeyInfo? _publickey;
        /// <summary>
        /// Replaced under SyncRoot on each AddCertificate, so the next read evaluates against the
        /// current list.
        /// </summary>
        private Lazy<CubeNetCertificate> _certificate;

        public override string                      ToString                ()                      => NetworkAddressConverter.ConvertToDebugString(this);

        public void Assign(string networkname, CubeNetPublicKeyInfo key) {
            // Rejected credentials throw before any field changes.
            if (!NetworkAddressManager.ValidateNetworkAddressTrust(this,key,networkname)) throw new ApplicationException("E5259-11: network credential (" + networkname + ", " + key + ") was not accepted.");
            // The name is stored even when the key below is skipped or kept.
            _networkname = networkname;
            // An existing certificate-encoded key is not replaced by a bare subject public key;
            // that attempt is only logged as a warning. Otherwise the new key is taken only if
            // none is set yet or if it brings a private key the current one lacks. For example, a
            // second key without a private key leaves the first key in place.
            if ((_publickey?.Format == CubeNetKeyFormat.X509EncodedCertificate) && (key.Format == CubeNetKeyFormat.SubjectPublicKey))
                Log.Create(LogSeverity.warning).WithHeader("R5249-14: address " + this + " assign key format " + key.Format + " skipped.").WithFormattedData(key).WithStackTrace().Submit(); else
            if (_publickey == null || !_publickey.HasPrivateKey && key.HasPrivateKey) _publickey = key;
        }

        public void AddCertificate(CubeNetCertificate certificate) {
            // Assign runs first, so an untrusted certificate throws and is never queued.
            Assign(certificate.Subject.NetworkName,certificate.Subject.PublicKey);
            lock (SyncRoot) {
                _assignedcertificates.Add(certificate);
                // Resetting the Lazy inside the lock makes the next Certificate read pick this
                // certificate as the newest one.
                InvalidateCertificate();
            }
        }
    }
}
