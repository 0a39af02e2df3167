using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Security {
	using Security.Interfaces;	
	using Interfaces.Authentication;
    using Interfaces.Principals;
	using Interfaces.KeyStores;
	using Interfaces.Passwords;

	/// <summary>
	/// Methods are ordered by value from none=0 to all=4, so a comparison such as method &gt;= read
	/// depends on this order.
	/// </summary>
	public enum AccessMethod { none=0, traverse=1, read=2, write=3, all=4 };
    
	/// <summary>
    /// This interface is used to map quasi-sensical database security methods
    /// to the principals framework. Its apparent intent is that an entity may
    /// possess a principal ID, against which we check the principals access
    /// list with respect to the requested method.
    /// 
	/// It does not define failure dispositions, so we move that into here.
	/// This is the access control list model, where we define a list of 
	/// principals that can use the object the list is attached to.
	///
	/// Remember lists have a collective owner and group creator, as well
	/// as a creation time. These can be added later as an interface.
	///
	/// The exception set is the supplemental exception list, where you
	/// can add it to the primary list, or list exceptions. We should
	/// maintain an anonymous exception list, and a public exception list.
	///
	/// </summary>
	public interface IAccessControlCollection{
		/// <summary>
		/// Reports whether any grant is present in the list.
		/// </summary>
		bool IsEmpty {
			get;
		}
		void            Grant(AccessMethod method, string name);
		void            Revoke(AccessMethod method, string name);		
		IEnumerable<string>  GetNames(AccessMethod method);		
		/// <summary>
		/// Takes any number of methods through params; a call with none passes an empty array.
		/// </summary>
		bool IsMethodRestrictedTo(params AccessMethod[] method);		
		bool            CheckAccess(AccessMethod method, string name);
		/// <summary>
		/// Replaces this list's grants with those of the other list.
		/// </summary>
		void CopyFrom(IAccessControlCollection otheracl);    
		string ToDebugString();
	};  	

	/// <summary>
	/// Manage activation actions.
	/// Currently, activation sequences, and ids are ad hoc, and
	/// only useful in very constrained service models.
	/// </summary>
	public interface IActivationManager{
		string CreateActivationCode(string subscribername);
		string QueryLastActivationCode(string name);
	}

    /// <summary>
    /// Algorithm, NativeObject and Kind are typed as object, so callers must know the
    /// implementation type before casting them.
    /// </summary>
    public interface ICertificate : IServiceProvider {
		object Algorithm { get; }
		bool   IsValid { get; }
		bool   IsSelfSigned { get; }
		string UPN  { get; }
		string QualifiedName { get; }
		string KeyID { get; }
		string CertHashString { get; }
		object NativeObject { get; }
		object Kind { get; }
		byte[] GetBytes();        
	};

	/// <summary>
	/// This manager controls the local collection of keystore providers. A user will not
	/// request a provider implementation by itself, but will request providers from the
	/// local system. The local system may itself load an accessible implementation given
	/// specific data provided from other parts of the system.
	///
	/// E.g.: A password is used to authenticate access to the key store, along with the
	/// particular label used, which can control access to the store, from system probing
	/// perspective. This allows all sorts of systems to be tested against a common model.
	/// </summary>
	public interface IKeyStoreManager : IDisposable {
		/// <summary>
		/// With create set, a missing store may be created instead of returning none; password is
		/// optional and defaults to null.
		/// </summary>
		IKeyStoreProvider Lookup(string label, bool create, object password=null);
		void        Unload(IKeyStoreProvider store);	
	};

	/// <summary>
	/// Accesses distinct service feature implementations. For keystores and other services that service
	/// a variety of implementations, they can differentiate on keystore label, which is exposed through
	/// the SetLabel method (called immediately after the implementation instance is created). Because we wish
	/// such implementations not to use any settings or other provisions external to themselves, this should
	/// be the only method used to initialize the label. Implementation may of course have initialization
	/// sufficient to find particular implementation dependencies in the context a label is exected. These will
	/// be provided by means against which the store label service is implemented.
	/// </summary>
	public interface IKeyStoreProvider : IServiceProvider, IDisposable {
		/// <summary>
		/// The label is the only identifier a store is looked up by; see SetLabel on
		/// IKeyStoreInitializeLabel.
		/// </summary>
		string Label { get; }
	}

    public interface IPasswordAuthenticationContext 
    {
        string Username { get; }

        /// <summary>
        /// This property is not transported, and is used
        /// as a side channel mechanism to permit transfer
        /// of arbitrary data between context creator and
        /// persistence.
        /// </summary>
        string Opaque { get; set; }

        /// <summary>
        /// This is the password handle which must be exposed to the application
        /// protocol. The implementation of the handle may provide access to password
        /// storage in encrypted form. For compare operations, the application will pass
        /// the an authenticated password object as established by the application context.
        /// </summary>
        /// <value>The password.</value>
        IPasswordHandle Password { get; }
        
		/// <summary>
		/// This operation replaces the current password with a new password.
		/// The new password attributes will be set to default values maintained
		/// by the application. This method therefore implies policy.
		/// </summary>
		/// <param name="password">Password.</param>
		void ApplyPassword(IPasswordHandle password);

        /// <summary>
        /// This method permits quick inquiry as to the existence of a setting label.
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        bool Check(string method);

        /// <summary>
        /// The authentication is complete, and the client and server may not have matched.
        /// It is up to the application to decide the disposition of the protection in this state
        /// and perform the appropriate messaging. The service should then call this method
        /// to propagate the authentication to the system. From this return the service should
        /// consider the authentication session closed, even though the transport channel may remain
        /// open.
        /// 
        /// This is used to upgrade sessions
        /// </summary>
        void SetValid();

        /// <summary>
        /// Takes the session as object, so the accepted session type is defined by the
        /// implementation.
        /// </summary>
        void UpgradeSession(object session);
    }

    /// <summary>
    /// Returns derived bytes of the requested length from one derivation instance.
    /// </summary>
    public interface IRfc2898Instance
    {
        byte[] GetBytes(int length);
    }

    [Common.ObjectFactory]
    public interface IRfc2898Service
    {
        /// <summary>
        /// Derives from a password and salt in the manner of Rfc2898DeriveBytes; the same password
        /// and salt give the same bytes.
        /// </summary>
        IRfc2898Instance DeriveBytes(string password, byte[] salt);
    }

    public interface ISecurityKeySource 
    {
        /// <summary>
        /// Grants the principal the given access method on the encryption key.
        /// </summary>
        void GrantEncryptionKey(ISecurityPrincipal principal, AccessMethod method);
    }

    /// <summary>
    /// This factory is used only to create PBES key sources for reading content
    /// once a content key stream has been obtained. The service reads a package of
    /// data and create the source using this factory for all key cryptograms.
    /// </summary>
    [Common.ObjectFactory]
    public interface ISecurityKeySourceFactory 
    {
        ISecurityKeySource CreateStaticEncryptionKeySource(ISecurityPrincipal principal, Stream content);
    }

    public interface ISecurityPrincipal : IServiceProvider 
    {
        /// <summary>
        /// Contains the key reference identifier for this security principal. Zero is always
        /// anonymous, but otherwise the value is selected by the implementation. Login of this
        /// principal may occur once a KeyID has been established; the KeyID will always be
        /// resolvable to its current login name in the system from the point of initial login
        /// (when the identity is instantiated) to the completion of protocol. Upon conclusion
        /// of the protocol, applications are sensitive to changes of the usernames that occur
        /// that reset the login names of all principals encountered since the subject of
        /// the access session.
        /// </summary>
        string KeyID { get; }
        /// <summary>
        /// All principal names are in string format.
        /// </summary>
        string Name { get; }
		
		/// <summary>
		/// Once the principal has established that it is trusted, this flag indicates
		/// whether it is trusted.
		/// </summary>
		bool IsTrustedName { get; }		

		/// <summary>
		/// This principal possesses a private key.
		/// </summary>
		bool HasPrivateKey { get; }				
		
		/// <summary>
		/// This is null if not set.
		/// </summary>
		ICertificate Certificate { get; }

    }

	/// <summary>
	/// This factory creates the language principal from the infrastructure
	/// 	principal.
	/// </summary>
	public interface ISecurityPrincipalFactory 
	{
		/// <summary>
		/// Builds a principal from a store given as IServiceProvider and a certificate.
		/// </summary>
		ISecurityPrincipal CreatePrincipal(IServiceProvider store, ICertificate certificate);
	}

	/// <summary>
	/// This service exposes the system's embedded principals. This service is typically rooted within
	/// some SQL2.Database object to deliver SQL2 runtime native objects. There is no SecureLink namespace
	/// service that delivers "registered" system objects for remote client use. The service exposes the
	/// service of fetching a security principal by a builtin name ("anonymous", "owner"). Other names are
	/// resolved by the service from the Principals record starting at the root.
	/// </summary>
	public interface ISecurityPrincipalResolver 
	{
		ISecurityPrincipal GetPrincipal(string name);

	}

    /// <summary>
    /// Builtin names passed to GetPrincipal; they are lower case, and whether lookup ignores case
    /// is up to the implementation.
    /// </summary>
    public static class PrincipalBuiltInNames {
		public const string Anonymous = "anonymous";
		public const string Public    = "public";
		public const string Owner     = "owner";
	}

	/// <summary>
	/// None is 0 and is the default value of the enum.
	/// </summary>
	public enum SessionAuthenticationMode {
		None,
		Identify,
		Impersonate
	}

	/// <summary>
	/// BeforeConstraints is the only code so far.
	/// </summary>
	public enum ValidationEventCode {
		BeforeConstraints,
	}

	public delegate void ValidationEventHandler(
		object sender, 
		ValidationEventArgs e);
}
