/*
 * Keeps a private static array of typeof references to key-store factory, configuration,
 * collection and provider types, which binds this class to each of them at compile time.
 */
using System;

using Security.Interfaces.KeyStores;
using Security.KeyStores;
using Security.Serialization;

namespace Security.Configuration.Components
{
	class SECURITY_KEYSTORE_ComponentTypeSet
	{
		private static readonly Type[] _types =
		{
			typeof(KeyStoreFactory),
			typeof(DefaultVolatileKeyStoreConfiguration),
			typeof(IKeyStoreManager),
			typeof(KeyStoreCollection),
			typeof(KeyEncryptionCryptogramInformation),
			typeof(KeyStoreConfigurationEnumerator),
			typeof(Security.Extensions.IKeyStoreProviderExtensions),
			typeof(ISecurityKeySourceFactory),
			typeof(PksLocalFileKeyStoreConfiguration),
		};
	}
}
