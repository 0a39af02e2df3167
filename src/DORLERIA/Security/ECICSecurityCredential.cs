/*
 * Presents an ECIC certificate and its key store as an ISecurityContext. Identity values come from
 * the certificate; the principal and a hex SHA-256 identifier of the certificate bytes are
 * computed once on first use. Several properties are fixed values, and the certificate and
 * attribute methods throw NotSupportedException.
 */
using System;

using Common;

using Security;
using Security.Context;
using Security.Interfaces.Certificates;
using Security.Interfaces.KeyStores;

namespace DORLERIA.Security
{
	public class ECICSecurityCredential : ISecurityContext, IServiceProvider
	{
		#region Construction

		private readonly Lazy<ISecurityPrincipal> _principal;
		private readonly IECICertificate _certificate;
		private readonly Lazy<string> _certid;
		private readonly IKeyStore _keystore;

		internal ECICSecurityCredential(IKeyStore keystore, IECICertificate certificate)
		{
			_keystore = keystore;
			_certificate = certificate;
			_principal = new Lazy<ISecurityPrincipal>(ValidatePrincipal);
			_certid = new Lazy<string>(ValidateCertificateIdentifier);
		}

		#endregion
		#region ISecurityContext implementation

		/// <summary>
		/// Example: UPN "u" with key identifier "k1" gives "u/k1".
		/// </summary>
		public string UserName => _certificate.UPN + "/" + KeyIdentifier;

		public string DeviceProtectionMethod => null;

		public string KeyIdentifier => _certificate.KeyID;

		public string CertificateIdentifier => _certid.Value;

		public object Certificate => _certificate;

		public string CommonName => _certificate.UPN;

		public bool HasPrivateKey => true;

		public bool IsExportable => false;

		public bool IsSelfSigned => true;

		/// <summary>
		/// Being false, GetGroupSignerReference gives this context a null key identifier.
		/// </summary>
		public bool IsTrustedName => false;

		public ISecurityPrincipal Principal => _principal.Value;

		#endregion
		#region ISecuritySigningInterface implementation

		public object GetCertificate(string format)
		{
			throw new NotSupportedException();
		}

		public void SetAttribute(string key, object value)
		{
			throw new NotSupportedException();
		}

		public object GetAttribute(string key)
		{
			throw new NotSupportedException();
		}
		#endregion
		#region Local helpers

		private ISecurityPrincipal ValidatePrincipal()
		{
			return PrincipalFactory.CreateCertificatePrincipal(_keystore, _certificate);
		}

		private string ValidateCertificateIdentifier()
		{
			return _certificate.GetBytes().ToSHA256().ToHex();
		}

		#endregion
		#region ISecurityContext methods

			public System.Security.Cryptography.X509Certificates.X509Certificate2 EndCertificate { get => null; }

		#endregion

		#region IServiceProvider

		/// <summary>
		/// Example: asking for ISecurityContext returns this object; asking for an unrelated type
		/// returns null.
		/// </summary>
		object IServiceProvider.GetService(Type stype)
		{
			return stype.IsAssignableFrom(GetType()) ? this : null;
		}

		#endregion
	}
}
