/*
 * Hands out database connections only after the connection string has been resolved to a binding
 * and the schema has been installed through that binding. Both steps run lazily and at most once:
 * GetConnection reads WasSchemaInstalled, which resolves Binding, installs the schema and caches
 * the outcome.
 */
using System;
using System.Data;
using Common;
using Common.Data;
using DRATAVEL.Exceptions;

namespace DRATAVEL.SQL
{
	public class DRATAVELDatabaseFactory : IDbConnectionFactory
	{
		private readonly Lazy<DatabaseBinding> _binding;
		private readonly Lazy<bool> _schemainstalled;

		public DatabaseBinding Binding
		{
			get { return _binding.Value; }
		}

		public string ConnectionString { get; }
		public bool WasSchemaInstalled
		{
			get { return _schemainstalled.Value; }
		}
		public DRATAVELDatabaseFactory(string cs)
		{
			ConnectionString = cs;
			_binding = new(ValidateBinding);
			// A Lazy<T> built from a method caches any exception it throws, so after a failed
			// install every later GetConnection throws that same exception without trying again.
			_schemainstalled = new Lazy<bool>(ValidateSchemaInstallation);
		}

		private DatabaseBinding ValidateBinding()
		{
			return DbConnectionFactory.GetBinding(ConnectionString);
		}

		private bool ValidateSchemaInstallation()
		{
			try
			{
                new SqlSchemaInstaller(DbConnectionFactory.GetSchemaHost(Binding)).Install(new DRATAVELDatabaseSchema());
			}
			catch (Exception e)
			{
				// The failure is logged together with the connection string, then rethrown as a
				// configuration exception that keeps the original as its inner exception.
				Log.CreateError().WithHeader("E4365-09: CUBE database configuration error:\n" + e.ToSummaryString()).WithData(ConnectionString).WithFormattedData(new FormattedMessageData<string>(ConnectionString)).WithExceptionData(e).Submit();
				throw new CubeConfigurationException(@"E4365-09: CUBE database configuration error.", e);
			}
			return true;
		}

		public IDbConnection GetConnection()
		{
			if (WasSchemaInstalled)
				return Binding.Factory();
			throw new NotSupportedException(@"E4361-21: schema was not installed.");
		}
	}
}
