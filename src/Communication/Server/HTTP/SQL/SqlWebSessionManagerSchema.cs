/*
 * Describes the session-manager database schema under a fixed application name and version string.
 * The constructor builds the resource name for each listed entry by appending ".sql". It opens
 * that resource from the assembly of the runtime type, parses it with SqlSchemaObjectReader, and
 * adds the resulting object, keeping the list's order.
 */
using Common;
using Common.Data;
using System.IO;
using System.Reflection;

namespace Communication.Server.HTTP.SQL
{
    public class SqlWebSessionManagerSchema : SqlSchemaTemplate
    {
        public SqlWebSessionManagerSchema()
        {
            ApplicationName = "SessionManager";
            Version = "1.0.2220";

            var resources = new[]
            {
                "WEB_SESSION",
                "WEB_SESSION_DATA",
                "WEB_SESSION_IDENTITY",
                "WEB_SERVER",

                "WEB_SESSION_LOOKUP",
                "WEB_SESSION_SET",
                "WEB_SESSION_EXPIRE",
                "WEB_SESSION_PURGE",
                "WEB_SESSION_IDENTITY_SET",

                "WEB_SERVER_ENLIST",
                "WEB_SERVER_SELECT",
                "WEB_SERVER_CHANGE",

                "SERVICE_GRANT",
                "SERVICE_GRANT_UPDATE",
                "SERVICE_GRANT_QUERY"
            };

            var bim = new SqlSchemaObjectReader();
            var asm = GetType().Assembly;

            foreach (var u in resources)
            {
                // The using block disposes each resource stream as soon as its object has been
                // read.
                using (Stream s = asm.GetResourceStream(u + ".sql"))
                {
                    this.AddObject(bim.Read(s));
                }
            }
        }
    }
}
