using System;
using System.Collections.Generic;
using Security.Interfaces;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Certificates;
using Security.Interfaces.Principals;
using Common;

namespace Security.Principals
{
	/// <summary>
	/// Represents a global security principal.
	/// </summary>
	internal partial class StandalonePrincipal : ISecurityPrincipal, System.IServiceProvider, IPrincipalCertificates, ISecurityProtocolFactory, ISecurityProtocolClientFactory, ISecurityProtocolServerFactory, IPrincipalSigner, IPrincipalNameTrust, ICertificateNameTrustProvider
	{
		/// <summary>
		/// Gets a new instance of protocol factory.
		/// </summary>
		/// <returns></returns>
		static IECAProtocolFactory ValidateProtocolFactory()
		{
			return ObjectFactory.CreateInstance<IECAProtocolFactory>();
		}

		/// <summary>
		/// Created on first use and then shared by every principal; a failure inside the factory
		/// call surfaces on each access to ProtocolFactory.
		/// </summary>
		static readonly Lazy<IECAProtocolFactory> _protocolfactory = new Lazy<IECAProtocolFactory>(ValidateProtocolFactory);

		readonly ICertificate _certificate;
		/// <summary>
		/// Holds key IDs of roots granted name trust; compared by content through
		/// ByteArrayComparer, because arrays would otherwise compare by reference.
		/// </summary>
		readonly HashSet<Byte[]> _nameroots;
		readonly System.IServiceProvider _store;

		// gets the key id
		public String KeyID { get { return _certificate.KeyID; } }
		//---------------------------------------------------------------------------

		/// <summary>
		/// Gets the full name of teh principal, e.g. 'name@company'.
		/// </summary>
		public String Name { get { return Certificate.QualifiedName; } }

		// indicates whether the certificate was verified
		// somebody has to verify the certificate
		// either another principal, or a certificate authority
		// certificate, in case of so-called 'proxy certificate'
		public Boolean IsTrustedName { get { return false; } }

		/// <summary>
		/// Gets a value that indicates whether the principal
		/// has a private key that can be used to sign or decrypt
		/// data.
		/// </summary>
		public Boolean HasPrivateKey { get { return _certificate.GetPublicKey().HasPrivate; } }
		//---------------------------------------------------------------------------

		/// <summary>
		/// Gets the principal's certificate.
		/// </summary>
		public ICertificate Certificate { get { return _certificate; } }
		//---------------------------------------------------------------------------

		/// <summary>
		/// Gets the protocol factory instance.
		/// </summary>
		public IECAProtocolFactory ProtocolFactory { get { return _protocolfactory.Value; } }
		//---------------------------------------------------------------------------

		/// <summary>
		/// Initializes a new instance of the signer security principal provider.
		/// </summary>
		public StandalonePrincipal(System.IServiceProvider store, ICertificate certificate)
		{
			if (store == null) { throw new ArgumentNullException(nameof(store)); }
			if (certificate == null) { throw new ArgumentNullException(nameof(certificate)); }
			// A principal is never built around a certificate that reports itself invalid, so
			// later members can rely on IsValid.
			if (!certificate.IsValid) { throw new ArgumentException("E4649-07: certificate specified for principal is invalid."); }

			_store = store;
			_certificate = certificate;
			_nameroots = new HashSet<Byte[]>(new Common.ByteArrayComparer());
		}
		//---------------------------------------------------------------------------

		// returns the name of the principal as displayable string
		public override String ToString() { return this.Name; }

		//---------------------------------------------------------------------------
		public object GetService(Type stype)
		{
			// Order matters: the principal itself wins over the certificate, and only unmatched
			// types fall through to the store.
			if(stype.IsAssignableFrom(GetType())) { return this; }
			if(stype.IsAssignableFrom(_certificate.GetType())) { return _certificate; }
			if(stype == typeof(Security.Interfaces.Principals.IPrincipalEncryption)) {
				// A new protection object is built on every request; nothing is cached.
				return new Security.Principals.HCDProtection(this, _certificate.GetPublicKey());
			}
			return _store.GetService(stype);
		}
		//---------------------------------------------------------------------------

		/// <summary>
		/// Loads encoded certificate into a principal instance.
		/// </summary>
		/// <param name="certificate"></param>
		public ISecurityPrincipal LoadCertificate(Byte[] encoded, Object context)
		{
			ICertificate certificate = Security.CertificateFactory.LoadCertificate(encoded, null);
			// The loaded certificate is validated against this principal before a principal is
			// built from it, so a failing check throws and yields nothing.
			certificate.Validate(this);
			return new StandalonePrincipal(_store, certificate);
		}
		//---------------------------------------------------------------------------

		/// <summary>
		/// Installs the specified certificate.
		/// </summary>
		/// <param name="certificate"></param>
		public ISecurityPrincipal InstallCertificate(Byte[] certdata, Key alpha, Byte[] s)
		{
			ICertificate certificate = new Security.Certificates.KeyStoreCertificateInstaller().InstallCertificate(this, certdata, alpha, s);
			return new StandalonePrincipal(_store, certificate);
		}
		//---------------------------------------------------------------------------

		/// <summary>
		/// Calculates Digital Signature Algorithm signature for the given material.
		/// </summary>
		/// <param name="m"></param>
		public Byte[] CalculateDSASignature(Byte[] m)
		{
			Byte[] r, s;
			_store.GetService<Security.Interfaces.KeyStores.IDSASigner>().DSASign(m, _certificate.GetPublicKey(), out r, out s);
			// The signature is r followed by s; VerifyDSASignature splits it back in halves, so r
			// and s must have equal length.
			return r.Concat(new Byte[][] { s });
		}
		//---------------------------------------------------------------------------

		/// <summary>
		/// Calculates Digital Signature Algorithm signature for the given material.
		/// </summary>
		/// <param name="m"></param>
		public Byte[] CalculateDSASignature(Byte[] m, Key signer)
		{
			Byte[] r, s;
			_store.GetService<Security.Interfaces.KeyStores.IDSASigner>().DSASign(m, signer, out r, out s);
			return r.Concat(new Byte[][] { s });
		}
		//---------------------------------------------------------------------------

		/// <summary>
		/// Calculates Digital Signature Algorithm signature for the given material.
		/// </summary>
		/// <param name="m"></param>
		public Boolean VerifyDSASignature(Byte[] m, Byte[] verifydata)
		{
			return this.VerifyDSASignature(m, _certificate.GetPublicKey(), verifydata);
		}
		//---------------------------------------------------------------------------

		/// <summary>
		/// Calculates Digital Signature Algorithm signature for the given material.
		/// </summary>
		/// <param name="m"></param>
		public Boolean VerifyDSASignature(Byte[] m, Key signer, Byte[] verifydata)
		{
			// Splits the signature into equal halves, e.g. 64 bytes gives r = bytes 0..31 and s =
			// 32..63. With an odd length the last byte is ignored.
			Int32 n = verifydata.Length / 2;
			Byte[] r = new Byte[n];
			Byte[] s = new Byte[n];
			Array.Copy(verifydata, 0, r, 0, n);
			Array.Copy(verifydata, n, s, 0, n);
			Boolean v = _store.GetService<Security.Interfaces.KeyStores.IDSASigner>().DSAVerify(m, signer, r, s);
			// A failed check is logged as a warning and reported as false; it does not throw.
			if (!v) {
				Log.CreateWarning()
					.WithEventCode(this, "VerifyDSASignature")
					.WithHeader("signature validation error.")
					.Submit();
			}
			return v;
		}
		//---------------------------------------------------------------------------

		//---------------------------------------------------------------------------
		public ISecurityProtocolTerminal CreateClient()
		{
			// The client is created with zero as its second argument.
			return this.ProtocolFactory.CreateClient(this, 0L);
		}

		//---------------------------------------------------------------------------
		public ISecurityProtocolTerminal CreateServer()
		{
			return this.ProtocolFactory.CreateServer(this);
		}
		//---------------------------------------------------------------------------

		public void GrantNameTrust(Key rootkey) { _nameroots.Add(rootkey.ID); }

		/// <summary>
		/// Trust rests only on the first key of the chain; the certificate is checked for null but
		/// not otherwise consulted.
		/// </summary>
		Boolean ICertificateNameTrustProvider.IsTrustedName(ICertificate certificate, Key[] keychain)
		{
			if (certificate == null) { throw new ArgumentNullException(nameof(certificate)); }
			// An empty chain is reported as ArgumentNullException, the same as a null one.
			if (keychain == null || keychain.Length == 0) { throw new ArgumentNullException(nameof(keychain)); }
			return _nameroots.Contains(keychain[0].ID);
		}
	}   // class StandalonePrincipal
}   // namespace Security.Principals
