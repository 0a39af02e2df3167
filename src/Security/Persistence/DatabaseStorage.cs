/*
 * Opens key-store catalogs backed by SQL, installing the key-store schema first. When
 * CatalogOpenParameters carry a connection factory, the catalog opens over that factory. Otherwise
 * Path is used as a connection string for MsSqlSchemaHost, and its schema is installed once per
 * distinct string. Any other data source falls to the base class, which throws
 * NotSupportedException.
 */
using System;
using Security.Interfaces;
using Security.Catalogs;
using Common.Data;
using Security.Persistence.SQL;
using Security.Interfaces.KeyStores;

namespace Security.Persistence
{
	internal class DatabaseStorage : Storage
	{
		/// <summary>
		/// Static, so the lock and the set of installed connection strings are shared by every
		/// DatabaseStorage instance.
		/// </summary>
		static Object _glockobj = new object();
		static System.Collections.Generic.HashSet<String> _installedlocations = new System.Collections.Generic.HashSet<String>();
		//---------------------------------------------------------------------------

		public override ICatalog OpenCatalog(Object datasource)
		{
			ICatalog catalog;

			CatalogOpenParameters parameters = datasource as CatalogOpenParameters;
			if (parameters != null) {
				IDbConnectionFactory f;

				if ((f = parameters.Factory as IDbConnectionFactory) != null) {
					// For a factory that is also a schema host, installation runs on every open
					// and is not recorded the way connection strings are.
					if (parameters.Factory is ISqlSchemaHost) { ValidateSchema(f as ISqlSchemaHost); }
					catalog = new SqlDatabaseCatalog(f, parameters.Label);
				}
				else {
					catalog = OpenFromConnectionString(parameters.Path, parameters.Label);
				}
			}
			else {
				catalog = base.OpenCatalog(datasource);
			}

			return catalog;
		}
		//---------------------------------------------------------------------------

		ICatalog OpenFromConnectionString(string cs, string label)
		{
			lock (_glockobj) {
				// The string is recorded only after a successful install, so the installer runs once per string. If
				// installation throws, the string is not recorded and is retried on a later open.
				if (!_installedlocations.Contains(cs)) {
					// need to check/install schema
					SqlSchemaInstaller installer = new SqlSchemaInstaller(new MsSqlSchemaHost(cs));
					installer.Install(new KeyStoreDatabaseSchemaTemplate());
					_installedlocations.Add(cs);
				}
			}

			// The catalog is created outside the lock, once the schema step has succeeded or been
			// skipped.
			return new SqlDatabaseCatalog(cs, label);
		}
		//---------------------------------------------------------------------------

		void ValidateSchema(ISqlSchemaHost host)
		{
			// Shares the lock with connection-string installs, so no two installs run at once.
			lock (_glockobj) {
				SqlSchemaInstaller installer = new SqlSchemaInstaller(host);
				installer.Install(new KeyStoreDatabaseSchemaTemplate());
			}
		}
	}
}
