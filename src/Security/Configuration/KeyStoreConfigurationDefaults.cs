/*
 * Chooses the default key-store implementation type once per process, preferring PSCM when it is
 * available. It also builds an optional device protection factory from a settable type.
 */
using System;

using Security.Interfaces;

namespace Security.Configuration;

public static class KeyStoreConfigurationDefaults
{
	private static readonly Lazy<Type> _defaultimplementation = new(GetDefaultImplementation);

	public static Type DefaultImplementation => _defaultimplementation.Value;

	public static IProtectionFactory? CreateDeviceProtection()
	{
		// Returns null while DefaultDeviceProtectionFactory is unset. Otherwise the type needs a
		// public parameterless constructor.
		if (null != DefaultDeviceProtectionFactory)
			return (IProtectionFactory)Activator.CreateInstance(DefaultDeviceProtectionFactory)!;
		return null;
	}

	public static Type? DefaultDeviceProtectionFactory = null;

	/// <summary>
	/// Falls back to ECManagedKeyStore both when PSCM is unavailable and when it resolves no
	/// implementation.
	/// </summary>
	private static Type GetDefaultImplementation()
	{
		if (!PscmKeyStoreConfiguration.IsAvailable)
			return typeof(Security.KeyStores.Managed.ECManagedKeyStore);
		return PscmKeyStoreConfiguration.GetImplementation() ?? typeof(Security.KeyStores.Managed.ECManagedKeyStore);
	}
}
