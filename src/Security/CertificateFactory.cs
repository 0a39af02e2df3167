using System;
using Common;
using Security.ECIC;
using Security.ECIC.Elements;
using Security.Interfaces.Certificates;
using Security.Methods;

namespace Security
{
	/// <summary>
	/// Factory class for certificate objects.
	/// </summary>
	public static class CertificateFactory
	{
		/// <summary>
		/// Create a self-signed certificate using ECI-C with implicit certificate chain.
		/// </summary>
		/// <param name="store">The service provider that is used to access key material.</param>
		/// <param name="key">The public key template to be used in generated certificate.</param>
		/// <param name="upn">The primary name to be included in generated certificate.</param>
		/// <returns>The <see cref="ICertificate">certificate</see> instance that was created.</returns>
		public static ICertificate CreateSelfSignedECICertificate(IServiceProvider store, Key key, string upn)
		{
			// Each null check runs before any certificate work, so a missing argument fails
			// without creating a template.
			store	= store	?? throw new ArgumentNullException();
			key		= key	?? throw new ArgumentNullException();
			upn		= upn	?? throw new ArgumentNullException();

			var template = new ECICertificateFactory().CreateNew();

			var entry = new ImplicitCertificate
			{
				UPN		= upn,
				Gamma	= key.RawData,
			};

			// Only one chain entry is added, and it carries the certificate's own key, which makes
			// the certificate self-signed.
			template.AddChainEntry(entry);

			var ct = template.Accept(store, key);

			// The new certificate is validated at once, so a key the store cannot use fails here
			// instead of later, when the certificate is loaded.
			ct.Validate(store);

			return ct;
		}

		/// <summary>
		/// Load a certificate from the specified encoding.
		/// </summary>
		/// <param name="encoded">The encoding to be loaded.</param>
		/// <param name="certype">The certificate method that was used to generate blob. The default is <see cref="EcicP256Sha256CertificateMethod"/>.</param>
		/// <returns>The <see cref="ICertificate">certificate</see>.</returns>
		public static ICertificate LoadCertificate(byte[] encoded, object certype = null)
		{
			if (encoded == null)
			{
				throw new ArgumentNullException(nameof(encoded));
			}

			// With no method given, the default method is used; any method that is not an
			// ECICertificateMethod is rejected.
			certype = certype ?? new EcicP256Sha256CertificateMethod();

			ICertificate cert;

			if (certype is ECICertificateMethod)
				cert = new ECICertificateFactory().Load(encoded);
			else
				throw new NotSupportedException("E5251-05: certificate method ["+certype+"] is not supported.");

			return cert;
		}

	}
}
