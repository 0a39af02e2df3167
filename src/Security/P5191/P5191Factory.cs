/*
 * Public entry points create contexts and credentials. An internal path rebuilds a credential from
 * received certificate data. ImportCredential copies the network name, timestamp and verifier into
 * attributes, then turns the bytes into an X509Certificate2 or a decoded public key by format. The
 * result passes through the normal constructor, so imported data gets the same checks, such as the
 * UTC timestamp rule.
 */
using Common.X509;
using Security.P5191.Data;
using System.Security.Cryptography.X509Certificates;

namespace Security.P5191
{
	public static class P5191Factory
	{
		public static IP5191Context CreateContext(IP5191Credential credential, bool isresponder)
		{
			return new P5191Context(credential, isresponder);
		}

		public static IP5191Credential CreateCredential(object credential, P5191CredentialAttributes attributes)
		{
			return new P5191CredentialProvider(credential, attributes);
		}

		internal static IP5191Credential ImportCredential(CertificateData cdata)
		{
			var attributes = new P5191CredentialAttributes();
			attributes.NetworkName = cdata.NetworkName;
			attributes.Timestamp = cdata.Timestamp;
			attributes.Verifier = cdata.Verifier;

			return cdata.CertFormat switch
			{
				CertificateFormat.X509 => CreateCredential(new X509Certificate2(cdata.CertData), attributes),
				CertificateFormat.PublicKey => CreateCredential(PublicKeySerializer.DecodePublicKey(cdata.CertData), attributes),
				_ => throw new System.NotSupportedException($"E5195-10: credential format {cdata.CertFormat} was not accepted.")
			};
		}
	}
}
