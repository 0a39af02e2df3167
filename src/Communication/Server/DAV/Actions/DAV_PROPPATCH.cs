/*
 * Applies a PROPPATCH to an existing object and throws a 404 DAV error when it is missing. Only
 * file systems implementing IDAVFileSystemBinding2 are handled; any other gets
 * NotSupportedException. After patching, the request document is captured in the property cache
 * under the object's path and the result is sent.
 */
using System;
using Common;
using Communication.Interfaces;
using Communication.Interfaces.DAV;

namespace Communication.Server.DAV.Actions
{
    // [DAVContext.Execute]
    internal class DAV_PROPPATCH : DAVAction
    {
        public DAV_PROPPATCH(DAVContext davc) : base(davc) {}
        public override void Execute()
        {
            DAVXmlDocument serial = null;
            Exception error = null;

            try
            {
                IDAVObject info = Info;
                if(!info.IsExisting)
                {
                    throw new DAVException(404);
                }

                var binding = FileSystem as IDAVFileSystemBinding2;
                if(binding != null)
                {
                    serial = binding.PropPatch(info,Parameters.PropertyPatch);
                    PropCache.Capture(info.Path,Parameters.Document);
                    SendResponse(serial);
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            catch(Exception xif)
            {
                error = xif;
                throw xif.PreserveStackTrace();
            }
            finally
            {
                // Logs the outcome and the request document whether or not the patch succeeded.
                TraceSummary("PROPPATCH",error,Parameters.Document?.ToDebugString());
            }   
        }
    }
}
