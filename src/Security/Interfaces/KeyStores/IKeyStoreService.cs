namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Marks the services that a key store offers through GetService.
	/// </summary>
	public interface IKeyStoreService
	{
	}
}
