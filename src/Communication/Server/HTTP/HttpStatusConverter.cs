/*
 * Picks an HTTP status code for an exception by walking its chain of inner exceptions until a
 * known exception type is found. If none is found, the result is 500.
 */
using System;
using System.IO;

using Communication.Interfaces;
using Communication.Exceptions;

namespace Communication.Server.HTTP
{
    public static class HttpStatusConverter
    {
        public static int GetExceptionHttpStatus( Exception error )
        {
        int status = 500;

            // Each recognized type changes status and so ends the loop; unrecognized ones step to
            // the inner exception. An outer wrapper around a FileNotFoundException yields 404, and
            // a chain with no match yields 500.
            while(status == 500 && error != null)
            {
                // A status carried by the exception itself is returned as is, even if it is 500.
                if(error is IHttpExceptionStatus ihs)
                    return ihs.Status;
                else if(error is ServerBusyException)
                    status = 503;
                else if(error is UriNotMappedException)
                    status = 404;
                else if(error is FileNotFoundException || error is DirectoryNotFoundException)
                    status = 404;
                else
                    error = error.InnerException;
            }

            return status;
        }
    }
}
