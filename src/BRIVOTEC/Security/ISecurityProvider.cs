/*
 * Security service contract that loads, encodes and creates public keys and certificates, encrypts
 * and decrypts content, validates certificates, and builds authentication contexts and protected
 * streams. Keys and other arguments arrive as untyped objects, so each implementation decides
 * which argument kinds it accepts. CreateProtectedStream takes an IAuthenticationContext, so a
 * context from CreateAuthenticationContext has to exist before its stream. Being IDisposable, the
 * provider should be disposed when done.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using Common;


namespace BRIVOTEC.Security
{
	/// <summary>
	/// Chooses what Encode emits: the full certificate or only the subject public key.
	/// </summary>
	public enum SecurityFormat
	{
		Certificate,
		SubjectPublicKey
	}


	[ObjectFactory]
	public interface ISecurityProvider : IServiceProvider, IDisposable
    {
        CubeNetPublicKeyInfo DefaultKey { get; }
        string DefaultPfxFileName { get; set; }
        string SecurityDirectory { get; }

        byte[] Encode(object argument, SecurityFormat format);
        CubeNetPublicKeyInfo Load(object argument, SecurityLoadParameters parameters = null);

		byte[] Encrypt(object key, byte[] content, SecurityEncryptParameters parameters = null);
		byte[] Decrypt(object key, byte[] content, SecurityEncryptParameters parameters = null);

        CubeNetPublicKeyInfo LoadPublicKey(object argument);
		CubeNetPublicKeyInfo CreatePublicKey(string containername, CubeCredentialParameters cp = null);

		CubeNetCertificate LoadCertificate(object argument);
		Subject CreateSubject(string name, object publickey);
		/// <summary>
		/// Unless given, the new certificate is Active and contingent is null.
		/// </summary>
		CubeNetCertificate CreateCertificate(object signerkey, Subject subject, 
            CertificateDisposition disposition = CertificateDisposition.Active,
			string contingent = null);
		CertificateValidationResult ValidateCertificate(CubeNetCertificate certificate);

		IAuthenticationContext CreateAuthenticationContext(bool client);
		ProtectedStream CreateProtectedStream(IAuthenticationContext ac, bool inbound);

        void SetDefaultKey(object argument);


    }

}
