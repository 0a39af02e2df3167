/*
 * Holds an elliptic-curve key pair for a managed key store, built either from a private scalar
 * (public point = scalar × G) or from a public point alone. Both constructors compute the key
 * identifier from the public point. The Public and Private accessors and the exports throw unless
 * the persist state is KeyAvailableState. A missing private half can be added later through Merge.
 */
using Common;
using Security.Diagnostics;
using Security.Exceptions;
using Security.Foundation;
using Security.Interfaces;
using Security.KeyStores.States;
using Security.Serialization;
using System;
using System.Numerics;

namespace Security.KeyStores.Managed
{
    internal class ECKeyObject : KeyObject
    {
        private readonly ECDomainParameters _domain;
        private FieldElement _privatekey;
        private ECPoint _publickey;

        internal ECDomainParameters Domain { get => _domain; }
        internal ECPoint Public { get => ValidatePublicKey(); }
        internal FieldElement Private { get => ValidatePrivateKey(); }

        public override bool HasPrivate => (PersistState is KeyAvailableState) && (null != _privatekey);

        public ECKeyObject(ECManagedKeyStore store, BigInteger privatekey, ECDomainParameters domain = null) : base(store)
        {
            // With no domain given, the store's domain is used.
            _domain = domain ?? store.Domain;
            _privatekey = new FieldElement(_domain.Group, privatekey);
            // The public point is derived here, so the pair always matches on construction.
            _publickey = _privatekey * _domain.G;
            KeyID = KeyIdentifierComputation.ComputeKeyIdentifier(_publickey);
        }

        public ECKeyObject(ECManagedKeyStore store, ECPoint point) : base(store)
        {
            // The domain comes from the point's own curve, not from the store.
            _domain = point.Curve.Domain;
            _privatekey = null;
            _publickey = point;
            KeyID = KeyIdentifierComputation.ComputeKeyIdentifier(_publickey);
        }

        /// <summary>
        /// Unlike the HasPrivate property, this reads the fields directly and skips the
        /// persist-state check.
        /// </summary>
        public override Key GetKey()
        {
            return new Key()
            {
                ID = KeyID,
                RawData = _publickey.Compress(true),
                HasPrivate = null != _privatekey
            };
        }

        public override void Merge(KeyObject argument)
        {
            // Nothing happens unless this key is available and the argument is an ECKeyObject; an
            // existing private key is never replaced.
            if ((PersistState is KeyAvailableState) && (argument is ECKeyObject))
            {
                ECKeyObject key = (ECKeyObject)argument;
                if ((!HasPrivate) && key.HasPrivate)
                {
                    SetPrivateKey(key.Private);
                }
            }
        }

        private void SetPrivateKey(FieldElement p)
        {
            // Rejects a scalar whose product with G is not this key's public point.
            if ((p * _domain.G) != Public)
            {
                throw new ArgumentException(nameof(p));
            }

            _privatekey = p;
        }

        protected override byte[] ExportPublic()
        {
            return ValidatePublicKey().Compress(false);
        }

        protected override byte[] ExportPrivate()
        {
            byte[] publicKey = ValidatePublicKey().Compress(false);
            byte[] privateKey = Rfc5915Encoding.EncodePrivateKey(_domain.OID, BigIntegerEncoding.EncodeOctetString(ValidatePrivateKey()), publicKey);
            ISecurityProtocolInitialization protection = Store.PrivacyProtection;
            if (protection is not null)
            {
                // The IV is the first 16 bytes of the SHA-256 of the public point bytes, so a
                // given key always gets the same IV.
                protection.SetIV(publicKey.ToSHA256().Extract(0, 16));
                return protection.Protect(privateKey);
            }
            // Without protection, the encoded key is returned as is; the warning is logged only
            // when the trace flag is on.
            if (ClassTrace.IsTraceEnabled(typeof(UnprotectedPrivateKeyTraceFlag)))
            {
                Log.Warning("writing unprotected private key.");
            }
            return privateKey;
        }

        private ECPoint ValidatePublicKey()
        {
            if (PersistState is KeyAvailableState)
            {
                return _publickey;
            }
            throw new InvalidOperationException("E2136-22: key is unavailable.");
        }

        private FieldElement ValidatePrivateKey()
        {
            if (PersistState is KeyAvailableState)
            {
                if (null != _privatekey)
                {
                    return _privatekey;
                }
                // A separate exception type lets callers tell "no private half" from "key
                // unavailable".
                throw new PrivateKeyUnavailableException($"E2136-20: private key {KeyID.ToBase32()} is not available.");
            }
            throw new InvalidOperationException("E2136-21: key is unavailable.");
        }
    }
}
