using System;
using Security.Interfaces;
using Security.Catalogs;

namespace Security.Persistence
{
	/// <summary>
	/// Provides in-memory volatile security stroage.
	/// </summary>
	public class VolatileStorage : Storage
	{
		//---------------------------------------------------------------------------

		public override ICatalog OpenCatalog(Object datasource) { return new VolatileCatalog(); }
	}   // class VolatileStorage
}   // namespace Security.Persistence
