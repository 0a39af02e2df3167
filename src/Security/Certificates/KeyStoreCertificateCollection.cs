using Common;
using Security.Certificates;
using Security.ECIC;
using Security.Interfaces;
using Security.Interfaces.Certificates;
using Security.Interfaces.KeyStores;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Security.Certificates
{
    /// <summary>
    /// The personal certificate store manager class provides support for storing and reading X.509 certirficate objects that match a
    /// that are associated with the current user account, where "current user account" and "account attributes" are determined by the 
    /// KeyStore implementation.
    /// </summary>
    /// <remarks>
    /// This class demonstrates an important design pattern -- that configuration beahvior can be mixed and matched as desired and
    /// configured at runtime.  In the original Security Service Layer design principle, management of certificates was made a function
    /// of the authentication provider, which resulted in cross-provider/store code.  This class allows for personal certirficate management
    /// as a function that is complementary to the authentication processing stack.
    /// </remarks>
    public class KeyStoreCertificateCollection : IServiceProvider, ICertificateCollection, ICertificateCatalog
    {
        /// <summary>
        /// Certificates are kept as certificate attributes of keys in this store.
        /// </summary>
        private readonly IKeyStore _store;
        /// <summary>
        /// Cached certificate list; null means it must be rebuilt from the store on next use.
        /// </summary>
        private ICertificate[] _certificates;

        /// <summary>
        /// This constructor is provided so that client code can programmatically configure appropriate stores.
        /// </summary>
        /// <param name="store"> (REQUIRED) store to attach. </param>
        public KeyStoreCertificateCollection(IKeyStore store) 
        {
            if (store == null)
                throw new ArgumentNullException(nameof(store));
            _store = store;
        }

        public object GetService(Type stype)
        {
            // Requests for any type this collection satisfies return the collection itself before
            // falling back to the store.
            if ( stype.IsAssignableFrom( GetType() ) )
                return this;

            //
            // Attempt to discover the service in child object ..
            //
            return _store.GetService(stype);
        }

        /// <summary>
        /// Retrieve a single certificate identified by its unique ID number.
        /// </summary>
        /// <param name="keyid"> the key ID according to ISO/IED 7816-4/5.1.3. </param>
        public ICertificate? LookupByID(byte[] keyid)
        {
            throw new NotImplementedException();
        }

        public ICertificate[]? LookupByCA(ICertificate cacert)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Get the certificates whose chain starts with a key carrying one of the specified IDs.
        /// </summary>
        /// <param name="ids"> the key IDs of the issuing CAs to query issuances for. </param>
        /// <returns> The matching certificates. </returns>
        public ICertificate[]? LookupByCA(byte[][] ids)
        {
            Validate();

            // A byte-content comparer is needed because arrays compare by reference by default, so
            // equal IDs would otherwise never match.
            HashSet<byte[]> idset = new(ids, new ByteArrayComparer());
                                  
            // Only certificates with a chain qualify; the first chain key is taken as the issuer
            // checked against the IDs.
            return this._certificates.OfType<IECICertificate>()
                                     .Where(c=>c.ChainLength > 0)
                                     .Where(c=>idset.Contains(c.GetChainKeys()[0].ID))
                                     .ToArray();
        }

        public ICertificate[] GetCertificates()
        {
            Validate();
            // A copy is returned so callers cannot change the cache.
            return _certificates.ToArray();
        }

        /// <summary>
        /// This method associates a certficate with a KeyStore.
        /// </summary>
        /// <exception cref="NotImplementedException"></exception>
        public void RegisterCertificate(ICertificate certificate, object? source)
        {
            // With no source, the certificate is stored as an attribute of its own public key.
            if (source == null)
            {
                // we know by convention that if there is no source, this is a general association of a certificate with a store.
                // normally this operation will be performed by the PKI/DPKI provider first, who then delegates to the store setting.
                byte[] data0 = certificate.GetBytes();
                Key   key   = certificate.GetPublicKey();
                byte[]? data1 = _store.GetKeyAttribute(key, KeyAttribute.Certificate);
                // The store is written and the cache dropped only if the stored bytes differ, so
                // re-registering the same certificate changes nothing.
                if (!new ByteArrayComparer().Equals(data1, data0))
                {
                    _store.SetKeyAttribute(key,KeyAttribute.Certificate, data0);
                    InvalidateCertificates();
                }
            }
            else
            {
                // there is a source certificate, this is the association of the key store with the certificate chain established.
                // syntactic convenience provided to client applications to reduce the amount of code required to manage this association.
                throw new NotImplementedException();
            }
        }

        public void InvalidateCertificates()
        {
            _certificates = null;
        }

        public void DeleteCertificate(ICertificate certificate)
        {
            throw new NotImplementedException();
        }

        private void Validate()
        {
            if (_certificates == null)
                Populate();
        }
        
        /// <summary>
        /// Rebuilds the cache from every key with a certificate attribute.
        /// </summary>
        private void Populate()
        {
            // Discover the certificates in the store that have certificate/chain attributes.
            List<ICertificate> list = new List<ICertificate>();
            foreach(var key in _store.GetKeysWithAttribute(KeyAttribute.Certificate))
            {
                // One certificate failing to load or validate is logged and skipped so the others
                // still load.
                try
                {
                    byte[] data0 = _store.GetKeyAttribute(key, KeyAttribute.Certificate);
                    var    template = new ECICertificateFactory().Load( data0 );
                    // Validation receives this collection, so it can resolve other certificates
                    // and services through it.
                    template.Validate(this);
                    list.Add( template );
                }
                catch(Exception x)
                {
                    Log.Warning("key {0} certificate load error:\n{1}", key.ID.ToBase32(), x.ToSummaryString());
                }
            }

            _certificates = list.ToArray();
        }
    }
}
