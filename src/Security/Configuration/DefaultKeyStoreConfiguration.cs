/*
 * Base for the default key-store configurations; it adds nothing to KeyStoreConfiguration.
 */
using Security.Interfaces.KeyStores;

namespace Security.Configuration
{
	public abstract class DefaultKeyStoreConfiguration : KeyStoreConfiguration
	{
	}
}
