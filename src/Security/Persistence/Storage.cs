using System;
using Security.Interfaces;

namespace Security.Persistence
{
	/// <summary>
	/// Base class for security catalogs.
	/// </summary>
	public abstract class Storage : ISecurityStorage
	{
		/// <summary>
		/// Initializes a new instance.
		/// </summary>
		protected Storage() { }   // ctor
		//---------------------------------------------------------------------------

		/// <summary>
		/// Opens a catalog backed by the specified data source.
		/// </summary>
		public virtual ICatalog OpenCatalog(Object datasource)
		{
			// Default for unsupported sources; derived classes fall back here when they do not
			// recognise the data source, and a null source prints as empty brackets.
			throw new NotSupportedException("Error E2060-13: datasource [" + datasource + "] is not supported.");
		}
	}   // class Storage
}   // namespace Security.Persistence
