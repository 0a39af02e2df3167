using System;
using System.Linq;
using System.Text;
using System.Web;
using Common;
using Communication.Diagnostics;
using Communication.Interfaces;
using Communication.Server.DAV.Abstract;
using Communication.Server.DAV.Data;
using Communication.Server.DAV.X5260;

namespace Communication.Server.DAV
{
    /// <summary>
    /// Base of the DAV actions, one per HTTP method: the request, its parameters, the object it
    /// addresses and the checks and answers the actions share.
    /// </summary>
    public abstract class DAVAction : DAVObjectBase, IDAVAction
    {
        /// <summary>
        /// Windows property values set by PROPPATCH, answered again in later PROPFIND responses.
        /// </summary>
        private static readonly DavWin32PropCache _propcache = new DavWin32PropCache();

        private readonly Lazy<IDAVObject> _info;
        private readonly Lazy<DAVRequestParameters> _parameters;

        protected DAVContext DAVC { get; }

        protected HttpContextBase HC => DAVC.Context;
        protected HttpRequestBase Request => HC.Request;
        protected HttpResponseBase Response => HC.Response;

        protected string[] Path => DAVC.Path;
        protected IDAVFileSystemBinding FileSystem => DAVC.FileSystem;
        protected IDAVFileSystemBinding2 FS2 => DAVC.FileSystem as IDAVFileSystemBinding2;
        protected DavWin32PropCache PropCache => _propcache;

        /// <summary>
        /// The object the request path addresses, looked up once.
        /// </summary>
        protected IDAVObject Info => _info.Value;

        protected DAVRequestParameters Parameters => _parameters.Value;

        /// <summary>
        /// What the binding answered for the If-header condition of the last check.
        /// </summary>
        protected object AcquiredLock { get; private set; }

        /// <summary>
        /// True where the binding may map the path on, e.g. an empty path to a default document.
        /// </summary>
        protected virtual bool EnablePathTranslation => false;

        protected bool ShowSummary => ClassTrace.IsTraceEnabled(typeof(DAVHandlerTraceFlag));
        protected bool ShowValidation => ShowSummary;
        protected bool ShowWarnings => ShowSummary || ClassTrace.IsTraceEnabled(typeof(HttpServerWarningsTraceFlag));

        protected DAVAction(DAVContext davc)
        {
            DAVC = davc ?? throw new ArgumentNullException(nameof(davc));
            _info = new Lazy<IDAVObject>(GetObjectInfo);
            _parameters = new Lazy<DAVRequestParameters>(() => new DAVRequestParser().Parse(Request));
        }

        public abstract void Execute();

        public override string ToString() => GetType().Name + "(" + Path?.ToRootedPath() + ")";

        protected IDAVObject GetObjectInfo() => FileSystem.GetSingle(Path, EnablePathTranslation);

        /// <summary>
        /// The binding decides whether the If-header condition holds for the object, e.g. whether
        /// the lock tokens it names are held; 412 when it does not.
        /// </summary>
        protected void CheckPreconditionsAndLocks(IDAVObject info, bool checkLock)
        {
            if (checkLock)
            {
                AcquiredLock = FileSystem.QueryLock(info, DAVC.Precondition);
                if (AcquiredLock == null)
                {
                    throw new DAVException(412, "E4330-22: DAV precondition of " + info.Path.ToRootedPath().Quote() + " failed.");
                }
            }
        }

        /// <summary>
        /// Writes the document as the response; a multistatus answers 207.
        /// </summary>
        protected void SendResponse(DAVXmlDocument document)
        {
            if (document.DocumentElement?.LocalName == "multistatus")
            {
                Response.StatusCode = 207;
            }
            Response.ContentType = "application/xml; charset=utf-8";
            var bytes = new UTF8Encoding(false).GetBytes(document.OuterXml);
            Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        protected void GetContent(IDAVObject info, DAVContentFormat format) => FileSystem.GetContent(info, Response, format);

        /// <summary>
        /// The path within the binding of an absolute URI under the base URI, e.g. of a
        /// Destination header; 502 for a URI of another server.
        /// </summary>
        protected string[] ConvertExternalPath(string uri)
        {
            var baseuri = Uri.UnescapeDataString(DAVC.BaseURI.AbsoluteUri).TrimEnd('/');
            if (!uri.StartsWith(baseuri, StringComparison.OrdinalIgnoreCase))
            {
                throw new DAVException(502, "E4329-25: DAV destination " + uri.Quote() + " is not under " + baseuri.Quote() + ".");
            }
            return PathBuilder.Parse(uri.Substring(baseuri.Length)).ToArray();
        }

        /// <summary>
        /// One line per request: method, path and status, or the error it failed with.
        /// </summary>
        protected void TraceSummary(string method, Exception error, params object[] data)
        {
            if (error == null)
            {
                Trace(ShowSummary, "M4330-24: " + method + " " + Path.ToRootedPath().Quote() + " " + Response.StatusCode, data);
            }
            else
            {
                Warning(ShowWarnings, "W4330-25: " + method + " " + Path.ToRootedPath().Quote() + " failed [" + error.GetType().Name + "]: " + error.Message, data);
            }
        }
    }
}
