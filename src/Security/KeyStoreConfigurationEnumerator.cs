using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Security.Configuration;
using Security.Interfaces.KeyStores;

namespace Security
{
	/// <summary>
	/// Enumerate available <see cref="KeyStoreConfiguration">keystore configuration</see> types.
	/// </summary>
	public static class KeyStoreConfigurationEnumerator
	{
		private static readonly object _syncroot = new object();

		private static readonly HashSet<Type> _types = new HashSet<Type>();

		/// <summary>
		/// Return an enumeration over all configuration types that currently registered within the table.
		/// </summary>
		public static IEnumerable<KeyStoreConfiguration> Available
		{
			get
			{
				List<Type> list;
				
				lock (_syncroot)
				{
					// A snapshot is taken under the lock, so registrations made during enumeration
					// do not break it.
					list = _types.ToList(); 
				}
				
				// A new instance is made for each type on every enumeration; each type needs a
				// public parameterless constructor.
				return list.Select(t => Activator.CreateInstance(t)).OfType<KeyStoreConfiguration>();
			}
		}

		/// <summary>
		/// Return the default <see cref="KeyStoreConfiguration">configuration</see> as an instance.
		/// </summary>
		public static KeyStoreConfiguration Default                  => new DefaultLocalFileKeyStoreConfiguration();

		/// <summary>
		/// The built-in configurations are registered before any caller can read Available.
		/// </summary>
		static KeyStoreConfigurationEnumerator()
		{
			RegisterConfiguration(typeof(DefaultLocalFileKeyStoreConfiguration));
			RegisterConfiguration(typeof(DefaultVolatileKeyStoreConfiguration));
			RegisterConfiguration(typeof(PscmLocalFileKeyStoreConfiguration));
			RegisterConfiguration(typeof(PscmVolatileKeyStoreConfiguration));
		}

		/// <summary>
		/// Register the <see cref="KeyStoreConfiguration">keystore configuration</see> type. The type must inherit from
		/// the <see cref="KeyStoreConfiguration">keystore configuration</see>,
		/// </summary>
		/// <param name="type">The type to be registered.</param>
		/// <exception cref="ArgumentException">The type does not inherit from required <see cref="KeyStoreConfiguration">keystore configuration</see>.</exception>
		public static void RegisterConfiguration(Type type)
		{
			// A null type makes IsAssignableFrom return false, so it is rejected with this
			// ArgumentException.
			if (typeof(KeyStoreConfiguration).IsAssignableFrom(type) == false)
			{
				throw new ArgumentException("E2154-05: key-store configuration must derive from [KeyStoreConfiguration].");
			}

			lock (_syncroot)
			{
				// Adding a type that is already registered does nothing.
				_types.Add(type);
			}
		}
	}
}
