/*
 * Groups a nonce, optional certificate data and signature bytes as protected content.
 */
namespace Security.P5191.Data
{
	internal class ProtectedContent
	{
		public byte[] Nonce;
		public CertificateData Certificate;
		public byte[] SignatureData;
	}
}
