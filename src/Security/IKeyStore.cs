using Security.Interfaces.KeyStores;

namespace Security
{
	/// <summary>
	/// A key store with the services its users call directly: label and catalog set-up, key
	/// creation and agreement, loading and export, attributes and key queries.
	/// </summary>
	public interface IKeyStore :
		IKeyStoreProvider,
		IKeyStoreImplementation,
		IKeyStoreSecret,
		IKeyStoreLoad,
		IKeyStoreAttributes,
		IKeyStoreInfo
	{
	}
}
