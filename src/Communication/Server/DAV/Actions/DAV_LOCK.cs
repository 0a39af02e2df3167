/*
 * Handles the DAV LOCK request in two forms, an awaitable BeginExecute and a synchronous Execute,
 * which follow the same steps. An existing target has its preconditions and locks checked, and a
 * missing target is first created as a file. The target is locked only when the request carries
 * lock info. The lock discovery document for the target is then sent back.
 */
using System;
using System.Security.Authentication;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Communication.Interfaces;
using Communication.Interfaces.DAV;
using Communication.Server.DAV.Abstract;
using Communication.Server.DAV.Data;

//
// Support for the DAV/HTTP LOCK method
//

namespace Communication.Server.DAV.Actions
{
    // [DAVContext.Execute] [Angular.SaveLocation] [Body.PutBlob]
    internal class DAV_LOCK : DAVAction, IActionAsync
    {
        private TaskCompletionSource<int> Completor { get;}

        public DAV_LOCK(DAVContext davc) : base(davc) 
        {
            Completor = new TaskCompletionSource<int>();
        }

        public async Task<int> BeginExecute()
        {
            Exception error = null;
            // start is replaced by the newly created file when the target does not exist, so the
            // lock and the discovery both apply to that new object.
            IDAVObject start = Info;
            DAVXmlDocument serial = null;

            try
            {
                var pe = Parameters;
                if(start.IsExisting)
                {
                    CheckPreconditionsAndLocks(start,checkLock:true);
                }
                else
                {
                    start = FileSystem.CreateFile(start);
                }

                var lockspec = Parameters.LockInfo;
                if(lockspec != null)
                {
                    await FS2.LockAsync(start,lockspec,Parameters.Timeout);
                }
                // Discovery is sent even when no lock info was given, reporting the target's
                // current locks.
                serial = FS2.LockDiscovery(start);
                SendResponse(serial);
            }
            catch(Exception xif)
            {
                error = xif;
                // The error is kept so the trace summary in finally can report it, then rethrown
                // with its stack trace preserved.
                throw xif.PreserveStackTrace();
            }
            finally
            {
                // Runs on both success and failure; Parameters and its document are read with
                // null-conditional access.
                TraceSummary("LOCK",error,HC.Request.Headers.ToDebugString(),Parameters?.Document?.ToDebugString());
            }   
            // The result is always 0; a failure reaches the caller only as an exception.
            return default(int);
        }
        public override void Execute()
        {
            IDAVObject start = Info;

            if(start.IsExisting)
            {
                CheckPreconditionsAndLocks(start,checkLock:true);
            }
            else
            {
                start = FileSystem.CreateFile(start);
            }

            var lockspec = Parameters.LockInfo;
            if(lockspec != null)
            {
                var token = FS2.Lock(start,lockspec,Parameters.Timeout);
                if(token == null)
                {
                    // Status "423 Locked" should have been already returned from base.Execute()
                    // so we ignore the problem here.
                    Response.StatusCode = (int) HttpStatusCode.Locked;
                }
            }
            var serial = FS2.LockDiscovery(start);
            SendResponse(serial);
        }
    }
}
