/*
 * Handles a PUT. After the precondition and lock checks, a missing target is created and answered
 * with status 201, while a collection is refused with 405. Otherwise the request body is written
 * through a stream bound to the acquired lock.
 */
using System;
using Common;
using Communication.Interfaces;

// 
// DAV/HTTP "PUT" Method
//

namespace Communication.Server.DAV.Actions
{
    // [DAVContext.Execute] [Angular.BlobSave]
    internal class DAV_PUT : DAVAction 
    {
        public DAV_PUT(DAVContext davc) : base(davc) { }

        public override void Execute()
        {
            Exception error = null;
            try
            {
                IDAVObject info = Info;
                CheckPreconditionsAndLocks(info,checkLock:true);
                if (!info.IsExisting)
                {
                    info = FileSystem.CreateFile(info);
                    // An existing file keeps the response's default status.
                    Response.StatusCode = 201;
                }
                else if (info.IsCollection)
                {
                    throw new DAVException(405,"M4423-06: object is a collection.");
                }

                var stream = FileSystem.GetStreamBinding(info,AcquiredLock);

                stream.Write(Request.InputStream);
            }
            catch(Exception xif)
            {
                error = xif;
                throw xif.PreserveStackTrace();
            }
            finally
            {
                // Runs on success and failure, and error stays null when the body was written.
                TraceSummary("PUT",error);
            }
        }
    }
}
