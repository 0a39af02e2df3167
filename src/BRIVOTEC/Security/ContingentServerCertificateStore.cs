/*
 * Certificate store bound to one contingent manifest, which supplies the contingent name and makes
 * registration refuse any certificate whose contingent restriction differs from it.
 */
using BRIVOTEC.Contingent;
using BRIVOTEC.Network;
using BRIVOTEC.Security.Data;
using System;

namespace BRIVOTEC.Security
{
    public class ContingentServerCertificateStore : CubeNetCertificateStore
    {
        public ContingentServerCertificateStore(ISecurityProvider networksecurity, IContingentManifest manifest)
            : base(networksecurity)
        { Manifest = manifest ?? throw new ArgumentNullException(); }

        public override string ContingentName => Manifest.ContingentName;

        protected override void OnBeforeRegister(CubeNetCertificate certificate)
        {
            base.OnBeforeRegister(certificate);
            // Names are compared with ordinal, case-sensitive equality, so a restriction differing
            // only in case, or a null one, is refused.
            if (certificate.ContingentRestriction != Manifest.ContingentName)
                throw new ApplicationException("E5230-08: certificate contingent mismatch.");
        }

        public IContingentManifest Manifest { get; }
    }
}
