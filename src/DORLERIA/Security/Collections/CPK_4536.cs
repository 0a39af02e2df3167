using System;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Security.Data;

using Common;

using Security.Context;

using Serialization.BER;


namespace DORLERIA.Security.Collections {

	/// <summary>
	/// Supports the loading and storing of collection protection key
	/// publication files.
	/// </summary>

	internal class CPK_4536 {
		/// <summary>
		/// Result is protectionkey which can be decoded using the
		/// certificate provided.
		/// </summary>

		public static CollectionProtectionKey Decode(byte[] content, X509Certificate2 certificate) {

			EnvelopedCms cms = new EnvelopedCms();
			cms.Decode(content);

			// Only the first recipient is tried, which matches Encode: it always seals for exactly
			// one certificate.
			RecipientInfo rinfo = cms.RecipientInfos.Cast<RecipientInfo>().First();

			X509Certificate2Collection certs =
				new X509Certificate2Collection(certificate);

			// Decrypt needs the private key of the matching certificate; without it this throws,
			// and the caller reads that as no key.
			cms.Decrypt(rinfo, certs);

			SecurityDataSerializer sds = new SecurityDataSerializer();

			return CollectionProtectionKey.Load(sds.DecodeCryptogram(cms.ContentInfo.Content));
		}

		/// <summary>
		/// Result securely encodes the CPK using the certificate for
		/// CMS recipient encoding of the key content.
		/// </summary>

		public static byte[] Encode(ICollectionProtectionKey argcpk, X509Certificate2 certificate) {

			// Any other ICollectionProtectionKey implementation is rejected, because the key
			// material is only reachable on the concrete type.
			CollectionProtectionKey cpk =
				argcpk as CollectionProtectionKey ??
					throw new ArgumentNullException(nameof(argcpk));

			CryptogramContent content =
				new CryptogramContent {
					Algorithm = CollectionProtectionKey.DefaultProtectionAlgorithm,
					KeyMaterial = cpk.GetKeyMaterial()
				};

			SecurityDataSerializer sds = new SecurityDataSerializer();
			byte[] subcontent = sds.EncodeCryptogram(content);

			// The recipient is identified by SubjectKeyIdentifier, so the certificate needs that
			// extension for the envelope to be built.
			CmsRecipient recipient =
				new CmsRecipient(SubjectIdentifierType.SubjectKeyIdentifier, certificate);

			ContentInfo ctninfo =
				new ContentInfo(subcontent);

			EnvelopedCms envelop =
				new EnvelopedCms(ctninfo);

			envelop.Encrypt(recipient);

			return envelop.Encode();
		}
	}
}
