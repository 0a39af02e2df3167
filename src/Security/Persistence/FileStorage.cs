/*
 * Opens local file catalogs for CatalogOpenParameters whose Path is an absolute file URI naming an
 * existing directory; other data sources fall to the base class, which throws
 * NotSupportedException.
 */
using System;
using System.IO;
using Security.Interfaces;
using Security.Catalogs;
using Common;

namespace Security.Persistence
{
	/// <summary>
	/// Provides security storage on the local file system.
	/// </summary>
	public class FileStorage : Storage
	{
		//---------------------------------------------------------------------------

		public override ICatalog OpenCatalog(Object datasource)
		{
			ICatalog catalog;

			CatalogOpenParameters parameters = datasource as CatalogOpenParameters;
			if (parameters != null) {
				catalog = new LocalFileCatalog(ValidateLocation(parameters.Path), parameters.Label, null);
			}
			else {
				catalog = base.OpenCatalog(datasource);
			}

			return catalog;
		}
		//---------------------------------------------------------------------------

		String ValidateLocation(String location)
		{
			Uri u;
			if (!Uri.TryCreate(location, UriKind.Absolute, out u)) { throw new ArgumentException("E2142-28: security file storage failed to parse location URI."); }

			if (u.Scheme != Uri.UriSchemeFile) { throw new ArgumentException("E2142-29: unsupported URI scheme " + u.Scheme.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + "."); }
			location = u.LocalPath;
			if (String.IsNullOrEmpty(location)) { throw new ArgumentException("E2142-27: location parameter is not set."); }
			if (!Directory.Exists(location)) {
				throw new ArgumentException("E2142-26: location " + location.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " refers to a non-existing directory.");
			}

			// The catalog receives the full normalized path, not the URI.
			return Path.GetFullPath(location);
		}
	}   // class FileStorage
}   // namespace Security.Persistence
