using System;
using System.Collections.Generic;
using Security.Interfaces;
using Security.Interfaces.Authentication;
using Security.Interfaces.Principals;
using Security.Interfaces.Passwords;
using Security.Interfaces.Catalogs;

namespace Security.Interfaces.KeyStores
{
	// P1264: Security V4 Implementation Notes Draft 1.1.3
	// P1268: Packaging and Licensing IDL V3.06

	/// <summary>
	/// This interface controls initialization of the keystore id, where we want
	/// to prevent usage of the standard language initializing operator. Since the
	/// service (keystore) cannot see the starting object of the service, it cannot
	/// yet ask for any data.
	///
	/// This may be opined as an anti-pattern, since the service is not harmed
	/// by knowing more about the peer, and the peer can always ignore information.
	/// Decoupling data from behavior may be overkill in several scenarios, because
	/// the information made available to the service may also be required by it,
	/// and in such cases, generic information in the service may obviate the necessity
	/// of each service sitting upon some parent context.
	/// </summary>
	public interface IKeyStoreInitializeLabel
	{
		/// <summary>
		/// This is the only way the label is set, called right after construction as the provider
		/// interface describes.
		/// </summary>
		void SetLabel(string label);
	}

    public interface IKeyStoreInitializeProtection
    {
        /// <summary>
        /// Sets the protection applied to the store.
        /// </summary>
        void SetProtection(ISecurityProtocolProtection protection);
    }

	public interface IKeyStoreInitializeCatalog
	{
		/// <summary>
		/// Attaches the catalog that the store persists to.
		/// </summary>
		void UseCatalog(ICatalog catalog);
	}

	public interface IKeyStoreInitializeRemoteLocation
	{
		void SetRemoteLocation(string uri);
	}

	public interface IKeyStoreImplementation :
		IServiceProvider,
		IDisposable,
		IKeyStoreInitializeLabel,
		IKeyStoreInitializeCatalog

    {
		/// <summary>
		/// This handle is only sometimes presented by the keystore. A certain
		/// requirement is that the user know the store by name, and this name
		/// is presented substantially later than the principal initialization
		/// step.
		/// </summary>
		/// <value>The label.</value>
		string Label { get; }

	}

	public interface IKeyStoreAttributes : IKeyStoreService
	{
		/// <summary>
		/// Attribute values are raw bytes.
		/// </summary>
		byte[] GetKeyAttribute(Key key, KeyAttribute attr);
		void SetKeyAttribute(Key key, KeyAttribute attr, byte[] value);
	}

	public interface IKeyStoreDiagnostics : IKeyStoreService
	{
		string ToDebugString();
	}

	public interface IKeyStoreImport : IKeyStoreService
	{
		/// <summary>
		/// Bulk import of catalog records.
		/// </summary>
		void ImportCatalogRecords(IEnumerable<CatalogKeyRecord> records);
	}

	public interface IKeyStoreLoad : IKeyStoreService
	{
		/// <summary>
		/// Keys open by raw id bytes or by static label.
		/// </summary>
		Key Open(byte[] keyid);
		Key OpenStatic(string label);
		Key LoadKey(object argument);
		Key Import(Key hkey);
		/// <summary>
		/// The format is typed as object and interpreted by the store.
		/// </summary>
		byte[] Export(Key key, object format);
		void Delete(Key key);
		/// <summary>
		/// Saving attaches the label; HasLabel and RemoveLabel test and remove it.
		/// </summary>
		void Save(Key key, string label);
		void SetExportable(Key key, bool exportable);
		bool IsExportable(Key key);
		bool IsPersisted(Key key);
		bool HasLabel(Key key, string label);
		void RemoveLabel(Key key, string label);
	}

	public interface IKeyStorePassword : IKeyStoreService
	{
		/// <summary>
		/// Outputs a that must be kept to reload the secret through LoadPasswordSecret.
		/// </summary>
		Key CreatePasswordSecret(string label, string password, out byte[] a);
		Key LoadPasswordSecret(string upn, string password, byte[] a);
		/// <summary>
		/// Sets the key used to encrypt the catalog.
		/// </summary>
		void SetCatalogEncryptionKey(Key key);
	}

	public interface IKeyStoreTrust : IKeyStoreService
	{
		/// <summary>
		/// SetTrusted toggles the flag that IsTrusted reads.
		/// </summary>
		bool IsTrusted(Key key);
		void SetTrusted(Key key, bool trusted);
	}
}
