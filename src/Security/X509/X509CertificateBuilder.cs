/*
 * Creates self-signed RSA certificates: the constructor sets defaults, and Create builds a
 * ToBeSigned body from the builder's properties, signs it with an RSA key held in a named,
 * persisted key container and returns the certificate with that private key attached. The
 * container name comes from KeyContainerName or else from the UPN, so repeated calls for the same
 * UPN open the same container. The last result is also stored in Certificate.
 */
namespace Security.X509
{
	using System;
	using System.IO;
	using System.Text;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Collections.Generic;
	using System.Security.Cryptography.X509Certificates;

	using global::Serialization.BER;

	using Common;
	using Security.X500;
	using Security.Methods;
	using Security.Methods.Signature;
	using Security.X509.Extensions;

	using Security.Interfaces;
	using Security.Interfaces.Certificates;

	[ObjectFactory]
	public class X509CertificateBuilder : IX509CertificateBuilder
	{
		public X509CertificateBuilder()
		{
			this.Algorithm = new RSASHA256SignatureMethod();
			this.ExtendedKeyUsage = new List<ObjectIdentifier>();
			this.Extensions = new List<ICertificateExtension>();
			// Validity defaults to midnight UTC today through twenty years later; the default key
			// size meets the 2048-bit floor that OpenRSAKeyContainer enforces.
			this.NotBefore = this.GetDefaultDateTime();
			this.NumberOfBits = 2048;
			this.UPN = "localhost";
			this.IsServer = true;
			this.NotAfter = this.GetDefaultDateTime().AddYears(20);
		}


		#region IX509CertificateBuilder Members

		public IX509Certificate Load(byte[] encoded)
		{
			return X50XCertificate.Load(encoded);
		}


		public IX509Certificate Create()
		{
			string containerName = this.KeyContainerName ?? DeriveKeyContainerName();

			ToBeSigned tbs = new ToBeSigned();

			tbs.Subject = DistinguishedName.Parse("CN=" + this.UPN);

			if (this.AuthorityCertificate != null)
			{
				tbs.Issuer = this.AuthorityCertificate.Subject; 
				throw new NotImplementedException("E2395-09: X509 certificate signer [" + this.AuthorityCertificate + "] not supported.");
			}
			else
			{
				// With no authority the certificate is self-signed, so issuer and subject are the
				// same name.
				tbs.Issuer = tbs.Subject;
			}

			// A serial number set on the builder is used as is; otherwise 16 random bytes are
			// drawn.
			tbs.SerialNumber = this.SerialNumber ?? CreateSerialNumber();

			tbs.SignatureAlgorithm = this.Algorithm;
			tbs.NotBefore = this.NotBefore;
			tbs.NotAfter = this.NotAfter;

			Log.CreateDebug().WithHeader("M2395-07: X509 name " + this.UPN.Quote() + " key container " + this.KeyContainerName.To20String() + ".").Submit();

			// Left without values, this encodes as an empty SEQUENCE.
			tbs.Extensions.Add(new BasicConstraintsExtension());

			var san = new SubjectAlternativeNameExtension();
			san.Names.Add(new GeneralName(GeneralNameKind.dNSName, this.UPN));
			tbs.Extensions.Add(san);

			// Server authentication is only added when the list already holds at least one usage;
			// with IsServer true and an empty list, no extended key usage extension is written.
			// Add skips it if the list already contains it.
			if (this.ExtendedKeyUsage.Any())
			{
				var extensionEKU = new ExtendedKeyUsageExtension();
				extensionEKU.AddRange(this.ExtendedKeyUsage);
				if (this.IsServer)
				{
					extensionEKU.Add(ObjectIdentifiers.EkuServerAuthentication);
				}
				tbs.Extensions.Add(extensionEKU);
			}

			// Caller-supplied extensions follow the built-in ones, in list order.
			foreach (var ce in this.Extensions)
			{
				tbs.Extensions.Add(ce);
			}

			X50XCertificate res;
			using (RSACryptoServiceProvider provider = this.OpenRSAKeyContainer(containerName))
			{	
				// KeyInfo must be set before Sign, since Sign reads Content, which validates that
				// every settable field, KeyInfo included, is set.
				tbs.KeyInfo = PublicKeyInfo.CreateFromAlgorithm(provider);
				byte[] encoding = tbs.Sign(provider).GetOuterBytes();

				res = X50XCertificate.Create
				(
					new X509Certificate2
					(
						encoding
					).CopyWithPrivateKey(provider)
				);
			}

			this.Certificate = res;

			return res;
		}


		#endregion


		protected virtual string DeriveKeyContainerName()
		{
			// Hashing with SHA-256 and Base32 gives a fixed-length name that depends only on the
			// UPN, so the same UPN always maps to the same container.
			return ("quasadex:x509:FGWNSWP2GCFXZLK4BBAHODGQG2TZU5OS:" + this.UPN + ":container").ToSHA256().ToBase32();
		}


		protected virtual byte[] CreateSerialNumber()
		{
			byte[] sn = new byte[16];
			RandomNumberGenerator.Create().GetBytes(sn);
			return sn;
		}


		DateTime GetDefaultDateTime()
		{
			var now = DateTime.UtcNow;
			// Keeps only the date, dropping the time of day.
			return new DateTime(now.Year, now.Month, now.Day);
		}


		RSACryptoServiceProvider OpenRSAKeyContainer(string keyContainerName)
		{
			const int MINIMUM_KEY_SIZE = 2048;

			if (this.NumberOfBits < MINIMUM_KEY_SIZE)
			{
				throw new ArgumentException("E4663-03: RSA minimum key-size is " + MINIMUM_KEY_SIZE + " bits.");
			}

			CspParameters parms = new CspParameters();
			parms.KeyContainerName = keyContainerName;
			RSACryptoServiceProvider ret = new RSACryptoServiceProvider(this.NumberOfBits, parms);
			// Keeps the key in the container after the provider is disposed, so a later Create
			// with the same container name opens the same key.
			ret.PersistKeyInCsp = true;

			return ret;
		}

		public List<ObjectIdentifier> ExtendedKeyUsage { get; }
		public IX509Certificate AuthorityCertificate { get; set; }
		public bool IsServer { get; set; }
		public string KeyContainerName { get; set; }
		public string UPN { get; set; }
		public int NumberOfBits { get; set; }
		public IX509Certificate Certificate { get; set; }
		public DateTime NotBefore { get; set; }
		public DateTime NotAfter { get; set; }
		public byte[] SerialNumber { get; set; }
		public List<ICertificateExtension> Extensions { get; }
		public SignatureMethod Algorithm { get; set; }
	}
}
