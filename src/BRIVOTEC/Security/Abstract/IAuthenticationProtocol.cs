using System;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Security.Data;


namespace BRIVOTEC.Security.Abstract
{
	/// <summary>
	/// Step-wise protocol driven through Transact until it returns null, then inspected through the
	/// completion properties.
	/// </summary>
	public interface IAuthenticationProtocol
	{
		bool IsCompleted { get; }
		/// <summary>
		/// Holds the failure when the exchange ends without completing.
		/// </summary>
		Exception Error { get; }
		string ProtocolIdentifier { get; }
		X509Certificate2 RemoteCertificate { get; }
		/// <summary>
		/// Remote identity in CubeNet form, alongside the plain X.509 certificate.
		/// </summary>
		CubeNetCertificate RemoteCredential { get; }

		/// <summary>
		/// Next authenticatin step (two way communcation)
		/// </summary>
		/// <param name="input">Protocol input message</param>
		/// <returns>Protocol output message</returns>
		/// <remarks>The protocol completes when this method returns NULL</remarks>
		byte[] Transact(byte[] input);
		/// <summary>
		/// Only meaningful once IsCompleted is true.
		/// </summary>
		byte[] DeriveSessionKey(byte[] tweak = null);
	}

}
