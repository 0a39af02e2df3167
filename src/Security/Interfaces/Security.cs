using System;
using System.IO;

namespace Security.Interfaces
{
  using Security.Interfaces.Algorithms;
	using Security.Interfaces.Authorities;
	using Security.Interfaces.KeyStores;
	using Security.Interfaces.Catalogs;

	/// <summary>
	/// unspecified is 0 and is the default value of the enum.
	/// </summary>
	public enum ECICertificateClass {
		unspecified = 0,
		device = 1,
		primary = 2,
	};

	/// <summary>
	/// Creates secure service, which protects a stream (transport), using commitment
	/// exchange commitment.
	/// </summary>
	public interface ISecurityProtocolTerminal : IDisposable 
	{
    /// <summary>
    /// Identifier, parameters and results are untyped and are interpreted by the protocol.
    /// </summary>
    object Identifier { get; }
    /// <summary>
    /// This is the termination disposition. When a terminal stream requests
    /// authentication, and authentication fails, the disposition is updated
    /// to reflect the cause of disposition. The problem is that a good
    /// number of states are maintained inside the terminal state machine,
    /// but there are no handles to inquire the terminal what it is
    /// thinking, or what the result is.
    /// 
    /// It doesn't help that we cannot preemtively inspect the factories
    /// that the protocol machine engage to perform its function, such as
    /// a secret store, cryptographic provision (KX, Sig, Seal, M) or 
    /// policy controls (like what authorizations will be afforded for 
    /// an anonymous username).
    /// </summary>
    SecurityProtocolDisposition Disposition { get; }
    /// <summary>
    /// Parameters are expected to be set before Start.
    /// </summary>
    void SetParameter(string key, object value);
    object GetResult(string key);
		/// <summary>
		/// Start produces the first message; each received message then goes to Process, which
		/// returns the reply.
		/// </summary>
		object Start();			
		object Process(object m);		
	};

	/// <summary>
	/// This factory decodes a security protocol between two endpoints.
	/// </summary>
	public interface ISecurityProtocolSerializer
	{
		/// <summary>
		/// Serialize and Deserialize are inverses over the byte form of a message.
		/// </summary>
		byte[] Serialize(object m);
		object Deserialize(byte[] buffer);
	}
			
	/// <summary>
	/// Each transport has either the 'server' stance, in which a
	/// credential is placed ahead of the transport to trigger a security
	/// protocol upon connection, or the 'client' stance, in which the security
	/// protocol is launched upon receipt of a simple connection. It is then
	/// required that the metadata between client and server define
	/// the disposition of authentication. Servers, for example, can
	/// be instructed to send a base system instance (eg. root access)
	/// in the channel to the client, so that both engage in a common
	/// referece for work, and detect errors. 
	/// 
	/// This interface is specifically tuned to establish that mode of
	/// operation, where the server will instantiate an enumerator to
	/// be handed across the pipe immediate upon receipt of a valid
	/// authentication. Services are also sensitive to the server holding
	/// the credential position.	
	/// </summary>
	public interface ISecurityProtocolServerFactory
	{
		ISecurityProtocolTerminal CreateServer();				
	}
						
	/// <summary>
	/// The disposition starts at initial and ends at ready or error; password and activation mean
	/// input is needed before the protocol can go on.
	/// </summary>
	public enum SecurityProtocolDisposition{
		initial,                                // initial client.
		pending,                                // protocol is active
		password,                               // password is required
		activation,                             // password activation required
		ready,                                  // the protocol is ready.
		error,                                  // the protocol or channel has failed.
		unspecified, // something not accounted.
	};

	/// <summary>
	/// This interface controls setup of security parameters for a protocol factory.
	/// </summary>
	public interface ISecurityProtocolClientFactory {		
		ISecurityProtocolTerminal CreateClient();
	}

	[Common.ObjectFactory]
	public interface IECAProtocolFactory
	{
		ISecurityProtocolTerminal CreateServer(IServiceProvider principal);
		/// <summary>
		/// Protection selector 0 is the default.
		/// </summary>
		ISecurityProtocolTerminal CreateClient(IServiceProvider principal, long protectionselector = 0);
		ISecurityProtocolTerminal CreateAnonymous(IServiceProvider principal);
		ISecurityProtocolTerminal CreateAuthority(IServiceProvider principal);
	}

	public interface ISecurityProperties {
		/// <summary>
		/// Block size in bytes.
		/// </summary>
		int BlockSize { get; }
	}

	public interface ISecurityProtocolProtection {
		/// <summary>
		/// Protect and UnProtect are inverses over whole byte arrays.
		/// </summary>
		byte[] Protect(byte[] plain);
		byte[] UnProtect(byte[] enciphered);
	}

	public interface ISecurityProtocolInitialization : ISecurityProtocolProtection {
		/// <summary>
		/// The IV must be set before protecting.
		/// </summary>
		void SetIV(byte[] iv);
	}

	public interface ISecuritySetup : ISecurityProperties {		
		int KeyLength {get;}
		/// <summary>
		/// The key is typed as object; KeyLength gives the expected size.
		/// </summary>
		void SetKey(object key);
	}	


	/// <summary>
	/// This factory creates a security transform for protocols, which is suited for streams.
	/// </summary>
	public interface IProtocolProtection : ISecurityProtocolProtectionSetup,ISecurityProtocolProtection, ISecuritySetup, ISecurityProperties,
		ISecurityProtocolInitialization
	{
		// block size
		// ways to obtain the RAW KS (really not good practice)
		// but necessary for certain kinds of implementation, such as HMAC alg.
		byte[] EncryptBlock(byte[] counter);
	}

	public interface IProtectionFactory {
		/// <summary>
		/// tweak is required; kind defaults to null.
		/// </summary>
		ISecurityProtocolProtection CreateProtocolProtection(object tweak, object kind = null);
		ISecurityStreamProtection CreateStreamProtection(object tweak, object kind = null);
	}
	
	public interface ISecurityStreamProtection : ISecurityProperties {
    /// <summary>
    /// Returns a wrapping stream; options may be null.
    /// </summary>
    Stream Protect(Stream stream, StreamProtectOptions options=null);
    Stream UnProtect(Stream stream, StreamProtectOptions options = null);
		/// <summary>
		/// Tells whether a protected stream supports seeking.
		/// </summary>
		bool IsRandomAccessSupported { get; }
	}
	public interface IProtectionStreamOptions {
		StreamProtectOptions Options { get; }
	}
	/// <summary>
	/// Stream protection factory, which handle non-local stream handling by
	/// setting up the protection style.
	/// The protocol is 
	///		initialize (creates the protection instance):
	///		setkey (AES-128 key, which is a block key (allowing Xi[i]\Xi[j])
	///		setiv (0-8)
	/// iv is permissive, but should exist to do the decipher.
	/// </summary>
	public interface ISecurityStreamProtectionFactory
	{
		ISecurityStreamProtection GetProtection(object parameters);
	}

	public interface IEncryptionKeyData {
		byte[] GetSymmetricKey();
	}

	/// <summary>
	/// Secret exposes the key material behind the handle.
	/// </summary>
	public interface IEncryptionKeySecret : IKeyHandle {
		Key Secret { get; }
	}

	public interface IEncryptionKeyHandle : IEncryptionKeySecret, IKeyHandle {
		/// <summary>
		/// Exports the key encrypted for the recipient; ImportCryptogram reverses this.
		/// </summary>
		byte[] ExportCryptogram(Key recipient);
		Key ImportCryptogram(byte[] data);
	}

	/// <summary>
	/// R and C are the two cryptogram parts; KeyCheck lets a recovered key be checked against the
	/// expected one.
	/// </summary>
	public interface IKeyCryptogram {
		byte[] ParameterR { get; }
		byte[] ParameterC { get; }
		string KeyID { get; }
		byte[] KeyCheck { get; }
	}

	/// <summary>
	/// Settable form of IKeyCryptogram, used to build a cryptogram field by field.
	/// </summary>
	public interface IKeyCryptogramTemplate {
		byte[] ParameterR { get; set; }
		byte[] ParameterC { get; set; }
		string KeyID { get; set; }
		byte[] KeyCheck { get; set; }
	}

	public interface IPasswordKeyHandle : IKeyHandle {
		byte[] GetPassword();
	}

	public interface IPrincipalValidationStatus {
		void ValidateStatus();
	}

	public interface ISymmetricKeyHandle : IKeyHandle {
		byte[] GetKey();
	}

	public interface ISymmetricKeyStaticIV {
		void GetIV(byte[] bytes);
	}
}
