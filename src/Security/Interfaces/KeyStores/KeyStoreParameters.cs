using System;

namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Open-time KeyStore parameters.
	/// </summary>
	public class KeyStoreParameters
	{
		/// <summary>
		/// Related configuration
		/// </summary>
		public KeyStoreConfiguration Configuration { get; private set; }

		/// <summary>
		/// Path to KeyStore (optional, depends on KeyStore type that in use)
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// URL of key source
		/// </summary>
		/// <remarks>
		/// if Path is null, library will try to use URL.
		/// </remarks>
		public string URL { get; set; }

		/// <summary>
		/// Host/instance/security domain/Foreign URL to store KeyStore (if applicable)
		/// </summary>
		public string RemoteLocation { get; set; }

		/// <summary>
		/// Protection factory
		/// </summary>
		public IProtectionFactory ProtectionFactory { get; set; }

		/// <summary>
		/// Used by persister to set protection context, if any within KeyStore/user/implementation
		/// </summary>
		public object UserContext { get; set; }

		/// <summary>
		/// To use by implementation to pass Password as binary array, or string for PKCS#12
		/// </summary>
		public object Password { get; set; }

		/// <summary>
		/// Key label to use
		/// </summary>
		public string Label { get; set; }

		/// <summary>
		/// Enable or disable dual protection while writing
		/// </summary>
		public bool EnableOuterProtection { get; set; }

		/// <summary>
		/// Factory to attach
		/// </summary>
		public object ConnectionFactory { get; set; }

		/// <summary>
		/// Configuration is the one required argument and cannot be replaced after construction.
		/// </summary>
		public KeyStoreParameters(KeyStoreConfiguration configuration)
		{
            // The field is assigned before the null test, so a null argument throws
            // ArgumentNullException.
            if (null == (Configuration = configuration))
                throw new ArgumentNullException("configuration");
		}

		/// <summary>
		/// Do instance clone
		/// </summary>
		/// <returns></returns>
		public KeyStoreParameters Clone()
		{
			// This is a shallow copy. Configuration, Password, ProtectionFactory, UserContext and
			// ConnectionFactory stay shared with the original, and only the property slots are
			// independent.
			return (KeyStoreParameters)this.MemberwiseClone();
		}
	}
}
