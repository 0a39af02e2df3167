/*
 * Bootstrap template that Prepare installs to create the tracking tables: appschemaversion keeps
 * one version per application, and componentversion keeps one checksum per application and
 * component.
 */
namespace Common.Data
{
	internal class SqlSchemaInstallerTemplate : SqlSchemaTemplate
	{
		public SqlSchemaInstallerTemplate()
		{
			// These values appear only in the discarded result, because Prepare runs before
			// version rows can be written.
			ApplicationName = "SqlSchemaInstaller";
			Version = "1.0.1994";

			// The SQL holds only the text after the object name. Its checksum is never compared,
			// because Prepare creates these tables only when they are missing, so editing a
			// definition here does not change existing databases.
			AddObject(new SqlSchemaObject(SqlSchemaObjectType.table, "appschemaversion",
@"
                (
                    app varchar(64) primary key, 
                    version varchar(64)
                )
            "));

			AddObject(new SqlSchemaObject(SqlSchemaObjectType.table, "componentversion",
@"
                (
                    app varchar(64), 
                    component varchar(64), 
                    version varchar(64), 
                    constraint componentversion_PK primary key(app, component)
                )
            "));
		}
	}
}
