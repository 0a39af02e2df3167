/*
 * Opens security contexts from client certificates through a PFX protection service. LookupContext
 * caches one context per content key, so the certificate factory runs only when that key is not
 * yet stored. ValidateCertificate opens a fresh context on each call and does not cache it.
 */
using DORLERIA.Security;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Common;
using Communication.Server.HTTP.Data;

namespace BRIVOTEC.Security
{
    internal class ContingentClientCertificateStore : IClientCertificateManager, IRepositoryCertificateCache
    {
        readonly Dictionary<byte[], ISecurityContext> _certmap;

        IAONProtectionService Protection { get; }

        public ContingentClientCertificateStore()
        {
            _certmap = new Dictionary<byte[], ISecurityContext>(ByteArrayComparer.Instance);
            Protection = new PfxProtectionService();
        }

        public ISecurityContext LookupContext(byte[] contentkey, Func<X509Certificate2> factory)
        {
            ISecurityContext context;
            lock (_certmap)
            {
                // Factory and open both run inside the lock, so concurrent lookups of one key
                // create a single context; if either throws, nothing is added.
                if (!_certmap.TryGetValue(contentkey, out context))
                {
                    context = Protection.OpenCredential(factory());
                    _certmap.Add(contentkey, context);
                }
            }
            return context;
        }

        public CertificateValidationResult ValidateCertificate(CertificateValidationParameters p)
        {
            // The store keeps no sessions: a certificate is accepted once a security context opens
            // from it.
            var result = new CertificateValidationResult();
            // Any exception from copying or opening the certificate becomes a rejected result
            // instead of propagating to the caller.
            try
            {
                result.SecurityContext = Protection.OpenCredential(new X509Certificate2(p.Certificate.GetRawCertData()));
                result.Accepted = true;
            }
            catch (Exception)
            {
                result.Accepted = false;
            }
            return result;
        }
    }
}
