using System.Collections.Generic;
using System.IO;
using Security.Interfaces.Catalogs;

namespace Security.Interfaces
{
	using Security.Interfaces.Catalogs;
	using Security.Interfaces.KeyStores;

    // The Security.IO consolidation proposal states that file configurations
    // are probably stable enough to delegate them to a system service. Under this policy, 
    // the settings context is handed a IO context to resolve directory names, and these
    // are enumerable, readable, or created.

    // This will permit expecting a settings location over a potentially large share, where
    // our storages context defines homes and config entities that can be read from a specific
    // local system. The downside is that all IO route in and out of the context anchors.

    // Still there is no user token validation, so the user doesn't have to be equal to the
    // system user if this is expected in general.

	// P0001: Security.IO 0.2.3 Core Identifier Storage
	// P1435: S2 Security and File System 1.0.8/1.1.6
	// P1260: S2 Blank Client Deployment Notes

	/// <summary>
	/// This type exposes the catalog implementation state. The state
	/// contains a stream that is protected by a general protection
	/// framework, where a key stream is used to protect general file
	/// data. As a rule, key stream is suited for large files such as
    /// Security.IO record state. The stream itself is hidden as a
    /// member of the implementation.
	/// 
	/// This is used by a storage interface which can provision a read
	/// and write directive, or future additions like read and write-only
	/// for remote, if the system needs this policy. Hidden implementation
	/// means that the interface does not maintain a handle to the local
	/// stream resource.
    /// 
    /// Local data stories can be layered with remote storage context,
    /// but local context generally involves direct file system access.
    /// 
    /// Even though IKeyStoreFilesystemCatalog can route KeyStore storage
    /// traffic through remote locale, the KeyStore itself does not.
	///
	/// The consolidation framework states the storage of file configuration
    /// is stable, and You could certainly change all this to new interface.
	///
	/// But this breaks some organization off file io into file io service and
	/// file system context that ties location to setting combinations that
	/// have not been revealed yet here (note the additions port number, but no
	/// name (enumeration) or port locale (enumeration)).
	/// </summary>
	public interface ICatalog {
		/// <summary>
		/// Reads every record lazily as an enumeration; Update and Delete changes are expected to
		/// persist only after Commit.
		/// </summary>
		IEnumerable<CatalogKeyRecord> Read();
		void Update(CatalogKeyRecord record);
		/// <summary>
		/// Records are deleted by raw key id bytes, not by record.
		/// </summary>
		void Delete (byte[] keyid);
		void Commit();
	}
	public interface ISecurityStorage {
		/// <summary>
		/// The data source is typed as object and is interpreted by the storage implementation.
		/// </summary>
		ICatalog OpenCatalog(object datasource);
	}
}
