/*
 * Copies a KeyStoreParameters' path, URL, label, password and connection factory into read-only
 * fields that describe how a catalog is opened.
 */
using Security.Interfaces.KeyStores;

namespace Security.Interfaces
{
	/// <summary>
	/// Parameters to open catalog
	/// </summary>
	public class CatalogOpenParameters
	{
		public readonly string Path;
		public readonly string URL;
		public readonly string Label;
		public readonly object Password;
		public readonly object Factory;

		public CatalogOpenParameters(KeyStoreParameters ksp)
		{
			Path = ksp.Path;
			URL = ksp.URL;
			Label = ksp.Label;
			Password = ksp.Password;
			Factory = ksp.ConnectionFactory;
		}
	}
}
