/*
 * Keeps a private static array of typeof entries, which binds this class to each listed
 * certificate-related type at compile time.
 */
using System;


namespace Security.Configuration.Components
{
	class SECURITY_ECIC_ComponentTypeSet
	{
		private static readonly Type[] _types = new Type[]
		{
			typeof(Interfaces.Certificates.IECICertificate),
			typeof(Extensions.IECICertificateExtensions),
			typeof(Security.ECIC.ECICertificate2),
			typeof(CertificateFactory),
			typeof(Security.Authorities.CertificateAuthority),
		};
	}
}
