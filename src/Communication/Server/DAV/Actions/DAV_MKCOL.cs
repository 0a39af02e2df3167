/*
 * Creates a collection for the MKCOL method after three checks, each mapped to a DAV status: an
 * empty path gives 403, an existing target gives 405, and a parent that is missing or not a
 * collection gives 409.
 */
using System;
using System.IO;
using System.Linq;
using Common;
using Communication.Interfaces;

//
// Support for the DAV/HTTP MKCOL method
//

namespace Communication.Server.DAV.Actions
{
    // [DAVContext.Execute]
    internal class DAV_MKCOL : DAVAction
    {
        public DAV_MKCOL(DAVContext davc) : base(davc) {}

        public override void Execute()
        {
            Exception error = null;
            try
            {
                string[] start = Path;
                if (start.Length < 1)
                {                    
                    throw new DAVException(403);
                }
                IDAVObject target = GetObjectInfo();
                if(target.IsExisting)
                {
                    throw new DAVException(405);
                }
                // The parent path is the request path without its last segment; for a, b, c it is
                // a, b. A one-segment path yields an empty parent, which is looked up as is.
                string [] parent = start.Take<string>(start.Length-1).ToArray<string>();
                IDAVObject next = FileSystem.GetSingle(parent);
                if(!next.IsExisting || !next.IsCollection)
                {
                    throw new DAVException(409);
                }
                FileSystem.CreateCollection(target);
            }
            catch(Exception xif)
            {
                // Kept so TraceSummary can log the failure in finally.
                error = xif;
                throw xif.PreserveStackTrace();
            }
            finally
            {
                TraceSummary("MKCOL",error);
            }
        }
    }
}
