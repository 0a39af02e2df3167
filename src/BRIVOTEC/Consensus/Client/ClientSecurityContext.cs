/*
 * Wraps an X509 certificate as a client security context. The user name and key identifier are
 * derived from the certificate in the constructor. An attachment signer over the same certificate
 * is created lazily, on first use.
 */
using BRIVOTEC.Security;
using DRATAVEL.Security;
using Common;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Consensus.Client
{
    public class ClientSecurityContext : IClientSecurityContext
	{
		private readonly X509Certificate2 _cert;
		private readonly Lazy<IAttachmentSigner> _attachmentsigner;
		
		public string UserName { get; }
		public string KeyIdentifier { get; }
		public IAttachmentSigner AttachmentSigner => _attachmentsigner.Value;

		public ClientSecurityContext(X509Certificate2 cert)
		{
			// A null certificate fails here, before any name or key identifier is derived from it.
			_cert = cert ?? throw new ArgumentNullException(nameof(cert));
			UserName = CubeNetSecurityConverter.GetQualifiedUserName(_cert);
			KeyIdentifier = CubeNetSecurityConverter.GetKeyIdentifier(_cert).ToBase32();
			// Lazy waits to build X509AttachmentSigner until AttachmentSigner is first read, then
			// returns that same instance every time.
			_attachmentsigner = new Lazy<IAttachmentSigner>(ValidateAttachmentSigner);
		}

		private IAttachmentSigner ValidateAttachmentSigner()
		{
			return new X509AttachmentSigner(_cert);
		}

		public X509Certificate2 GetCertificate()
		{
			return _cert;
		}

		public byte[] Sign(string keyid, byte[] tobesigned)
		{
			throw new NotSupportedException();
		}

		public bool Verify(string keyid, byte[] tobesigned, byte[] verifydata)
		{
			throw new NotSupportedException();
		}
	}
}
