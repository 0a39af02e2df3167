using System;
using Security.Configuration;
using Security.Persistence;

namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Configuration info available from driver code, shared accross real objects.
	/// </summary>
	public abstract class KeyStoreConfiguration
	{
		/// <summary>
		/// Driver unique ID presented in implementation class name.
		/// Default implementation returns implementation class full name.
		/// </summary>
		public virtual string UniqueID
		{
			// The ID comes from the runtime type, so each subclass gets a distinct ID without an
			// override. Renaming or moving the class changes the ID.
			get { return this.GetType().FullName; }
		}

		/// <summary>
		/// Friendly name of KeyStore is class name by default
		/// </summary>
		public virtual string Name
		{
			get { return this.GetType().Name; }
		}

		public abstract bool IsTemporary { get; }

		/// <summary>
		/// If overriden returns false this key store is not operational.
		/// </summary>
		public virtual bool IsOperational
		{
			get	{ return true; }
		}

		public virtual Type Storage
		{
			// Unless overridden, keys go to VolatileStorage.
			get { return typeof(VolatileStorage); }
		}

		public virtual Type Implementation
		{
			get { return KeyStoreConfigurationDefaults.DefaultImplementation; }
		}

		public virtual object Version
		{
			// Null means the driver reports no version.
			get { return null; }
		}

		/// <summary>
		/// Returns names of the options the driver did not supported which were available in command line.
		/// </summary>
		public virtual string[] FreeParameters
		{
			// By default only "Label" is reported as unsupported.
			get { return new string[] { "Label" }; }
		}
	}
}
