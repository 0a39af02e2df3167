/*
 * Releases the lock named by the request's lock token on the target object and answers 204. A
 * request without a token is refused with a 403 DAV error before the file system is called.
 */
using System;
using Common;
using Communication.Interfaces;

// 
// Support for DAV/HTTP UNLOCK method
//

namespace Communication.Server.DAV.Actions
{
    // [DAVContext.Execute]
    internal class DAV_UNLOCK : DAVAction
    {
        public DAV_UNLOCK(DAVContext davc) : base(davc) {}
        public override void Execute()
        {
            Exception error = null;

            try
            {
                var token = Parameters.LockToken;
                if(token == null)
                {
                    throw new DAVException(403,"E4327-22: missing 'Lock-Token' in UNLOCK request.");
                }
                FileSystem.Unlock(Info,token);
                Response.StatusCode = 204;
            }        
            catch(Exception xif)
            {
                error = xif;
                throw xif.PreserveStackTrace();
            }
            finally
            {
                // Logs the outcome whether or not unlocking succeeded.
                TraceSummary("UNLOCK",error);
            }
        }
    }
}
