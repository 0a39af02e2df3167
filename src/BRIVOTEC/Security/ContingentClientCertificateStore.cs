using DORLERIA.Security;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Common;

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
                if (!_certmap.TryGetValue(contentkey, out context))
                {
                    context = Protection.OpenCredential(factory());
                    _certmap.Add(contentkey, context);
                }
            }
            return context;
        }
    }
}
