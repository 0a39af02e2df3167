/*
 * Builds the key-store database schema from five SQL objects read from embedded resources; the
 * schema installers in storage apply it.
 */
using System;
using System.Reflection;
using Common;
using Common.Data;

namespace Security.Persistence.SQL
{
	public class KeyStoreDatabaseSchemaTemplate : SqlSchemaTemplate
	{
		public KeyStoreDatabaseSchemaTemplate()
		{
			this.ApplicationName = "KeyStoreDatabaseSchema";
			this.Version = "1.0.1732";
			// Each name is opened as a resource named with ".sql" appended, and the objects are
			// added in this order.
			String[] streamnames = new string[] { "KEYSTORE_LABEL", "KEYSTORE_ENTRY", "KEYSTORE_READ", "KEYSTORE_WRITE", "KEYSTORE_DELETE" };

			SqlSchemaObjectReader reader = new SqlSchemaObjectReader();
			Assembly a = this.GetType().Assembly;
			foreach (String streamname in streamnames) {
				using (var s = a.GetResourceStream(streamname + ".sql")) {
					base.AddObject(reader.Read(s));
				}
			}
		}   // ctor
	}   // class KeyStoreDatabaseSchemaTemplate
}   // namespace Security.Persistence.SQL
