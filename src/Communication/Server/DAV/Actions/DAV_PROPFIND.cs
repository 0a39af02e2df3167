/*
 * Answers PROPFIND for an existing object with a 207 multi-status and throws a 404 DAV error when
 * it is missing. When the file system implements IDAVFileSystemBinding2, that binding builds the
 * response document, which is also loaded into the property cache before sending. Otherwise
 * GetContent writes the response in the PROPFIND format.
 */
using System;
using System.IO;
using Common;
using Communication.Interfaces;
using Communication.Interfaces.DAV;
using Communication.Server.DAV.Abstract;
using Communication.Server.DAV.Data;

namespace Communication.Server.DAV.Actions
{
    // [DAVContext.Execute] [DAV_PROPFIND.GetContent]
    internal class DAV_PROPFIND : DAVAction
    {
        public DAV_PROPFIND (DAVContext davc) : base(davc) {}

        public override void Execute()
        {
            DAVXmlDocument serial = null;
            Exception error = null;

            try
            {
                IDAVObject start = Info; 
                if(!start.IsExisting)
                {
                    Warning(ShowWarnings,"W4434-04: object "+start.Path.ToRootedPath().Quote()+" was not found.");
                    throw new DAVException(404,"E4330-01: requested object does not exist.");
                }

                DAVPropFindParameters propfind = Parameters.PropertyFind;
                // A request without a propfind body is treated as asking for all properties, at
                // the Depth given by the request.
                if(propfind == null)
                {
                    propfind = new DAVPropFindParameters();
                    propfind.Depth = Parameters.Depth;
                    propfind.AllProperties = true;
                }
                var binding = FileSystem as IDAVFileSystemBinding2;
                if(binding != null)
                {
                    serial = binding.PropFind(start,propfind);	
                    PropCache.Populate(serial);
                    SendResponse(serial);
                }
                else
                {
                    GetContent(start,new DAVPropFindFormat());
                }
                // Reached only when no exception was thrown on either path.
                Response.StatusCode = 207;
            }
            catch(Exception xif)
            {
                error = xif;
                throw xif.PreserveStackTrace();
            }
            finally
            {
                // serial stays null on the GetContent path, so only the request headers appear in
                // the trace then.
                TraceSummary("PROPFIND",error,HC.Request.Headers.ToDebugString(),serial?.ToDebugString());
            }
        }
    }
}
