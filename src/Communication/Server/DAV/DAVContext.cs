using System;
using System.Web;
using Communication.Interfaces;

namespace Communication.Server.DAV
{
    /// <summary>
    /// One DAV request as DAVContextFactory prepares it: the HTTP context, the file-system binding,
    /// the path of the object within it, the If-header condition and the action selected for the
    /// method.
    /// </summary>
    public class DAVContext
    {
        public HttpContextBase Context { get; set; }

        public IDAVFileSystemBinding Binding { get; set; }

        public IDAVFileSystemBinding FileSystem { get; set; }

        /// <summary>
        /// The URI the paths are relative to; the Destination header of COPY and MOVE is read
        /// against it.
        /// </summary>
        public Uri BaseURI { get; set; }

        public IWebBrowserSession Session { get; set; }

        public DAVCondition Precondition { get; set; }

        public string[] Path { get; set; }

        public IDAVAction Action { get; set; }
    }
}
