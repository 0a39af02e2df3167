using System;
using System.Security.Principal;
using System.Security.Claims;
using Security.Authentication;

namespace Security.Interfaces.Authentication
{
    public interface IAuthenticationSession : IServiceProvider
    {
		/// <summary>
		/// The name is set once authentication has succeeded.
		/// </summary>
		string AuthenticatedName { get; }
		string SessionKey { get; }
    }

	public interface IAuthenticationSite {		
		object Authentication { get; }
		/// <summary>
		/// Upgrade raises the site to the named principal; Downgrade reverts it.
		/// </summary>
		void Upgrade(string upn, object autharg);
		void Downgrade();		
	}
	
	/// <summary>
	/// This interface is intended to be instantiated by a service on behalf
	/// of a server. The server services one client. The URI provides scope
	/// contextualization, and a scoping mechanism, such as different user
	/// directory security databases.
	/// </summary>
	public interface IAuthenticationServer {
		/// <summary>
		/// The realm selects the scope, such as a user directory database.
		/// </summary>
		ISecurityProtocolTerminal CreateServer(string realm);
	}

	public interface IAuthenticationCredentialValidator {
		/// <summary>
		/// The credential's type is defined by the validator.
		/// </summary>
		bool AcceptCredential(object credential);
	}
		
    public interface IAuthenticationContext2 : IServiceProvider {       
        object Requestor { get; }
        /// <summary>
        /// IsReady becomes true once the message exchange through Process is done; DeriveKey is
        /// meaningful only then.
        /// </summary>
        bool IsReady { get; }
        /// <summary>
        /// Each call consumes one incoming message and returns the reply.
        /// </summary>
        byte[] Process(byte[] m);        
        byte[] DeriveKey(byte[] arbitrator);        
	};

    public interface IAuthenticationContext : IAuthenticationContext2, IServiceProvider
    {
		AuthenticationSessionInfo SessionInfo { get; }
        /// <summary>
        /// Completes the context with the given user session.
        /// </summary>
        void Complete(object usersession);
        /// <summary>
        /// Registers a service that is then exposed through IServiceProvider.
        /// </summary>
        void AddService(Type servicetype, object service);
        ISecurityProtocolProtection GetProtection();
    }
        
    /// <summary>
    /// This is the time to establish the session interface for authentication. The interface is available
    /// if the context contains credentials to the client endpoint. This exposes the remote principals name
    /// and any challenge resources. This is the servers responsibility to negotiate a protection key with
    /// the client. The client may also query this object, as the client is interested in knowing which
    /// remote service it is being engaged.
    /// </summary>
    public interface IAuthenticationContextCredentials : IAuthenticationContext2, IServiceProvider
    {
		/// <summary>
		/// Local is this end's principal and Remote the peer's; Interactor is the acting user.
		/// </summary>
		ISecurityPrincipal Interactor { get; }
		bool IsDelegated { get; }
		bool IsDevice { get; }
		ISecurityPrincipal Local { get; }
		ISecurityPrincipal Remote { get; }
	};

    /// <summary>
    /// This method is used to present a secret on an ephemeral keystore.
    /// </summary>
    public interface IAuthenticationContextSecret : IAuthenticationContext2, IServiceProvider
    {
        /// <summary>
        /// Secret lives in an ephemeral keystore.
        /// </summary>
        Key Secret { get; }
    };


    /// <summary>
    /// This interface is used by the context completion method, where the context is available, and the session is supplied.
    /// Completion of the session will then occur. There is no need to cut the transport.
    /// </summary>
    public interface IAuthenticationContextCompletion : IAuthenticationContext2, IServiceProvider
    {
        /// <summary>
        /// All parameters are optional; a device is accepted only when acceptdevice is true.
        /// </summary>
        void Complete(byte[] sessionid=null, object session=null, bool acceptdevice=false);
    }

    /// <summary>
    /// This interface is available to the completion of a restart. The restart is used to cause the
    /// client or server to generate a changed encryption key so as to resystem the session.  
    /// </summary>
    public interface IAuthenticationContextSession : IAuthenticationContext2, IServiceProvider
    {
        /// <summary>
        /// Use the key to export the password depending on the configuration of the peer.
        /// </summary>
        byte[] SessionID { get; }
        /// <summary>
        /// The session and its info are meaningful after restart completes.
        /// </summary>
        object Session { get; }
        AuthenticationSessionInfo SessionInfo { get; }
    }        

    /// <summary>
    /// This interface is supplied to a context password method, 
    /// </summary>
    public interface IAuthenticationContextWithPassword : IAuthenticationContext2, IServiceProvider
    {        
        string GetUserName();
        /// <summary>
        /// The password is returned as a key handle, not a string.
        /// </summary>
        IKeyHandle GetPassword();      
    }
}
