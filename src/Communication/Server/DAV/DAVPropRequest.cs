/*
 * Reads a WebDAV request's Depth header and optional XML body into Depth and Body, then builds
 * DAVPropFindArguments from that body on demand. Load must run first, because GetFindArguments and
 * ToDebugString only read what it stored.
 */
using System;
using System.Text;
using System.Web;
using System.Xml;
using Common;

namespace Communication.Server.DAV
{
    public class DAVPropRequest
    {
        /// <summary>
        /// Stored in Depth for a Depth header of "infinity"; the other accepted values are 0 and 1.
        /// </summary>
        public const int InfiniteDepth = -1;

        public int Depth { get; private set; }

        public XmlDocument Body { get; private set; }

        private void Trace(string format, params object[] args)
        {
            Log.Debug(format, args);
        }

        public string ToDebugString()
        {
            var text = new StringBuilder();
            if (Body != null)
            {
                var setting = new XmlWriterSettings()
                {
                    Indent = true,
                };

                using (var writer = XmlWriter.Create(text, setting))
                {
                    Body.WriteTo(writer);
                }
            }
            else
            {
                text.Append("(no-body)");
            }
            return text.ToString();
        }

        public bool Load(HttpRequestBase request)
        {

            // An absent or empty Depth header leaves depth at 1.
            int nDepth = 1;
            XmlDocument xml = null;

            string header = request.Headers["Depth"];
            if (!String.IsNullOrEmpty(header))
            {
                header = header.Trim().ToLower();
                switch (header)
                {
                    case "0":
                        nDepth = 0;
                        break;
                    case "1":
                        nDepth = 1;
                        break;
                    case "infinity":
                        nDepth = DAVPropRequest.InfiniteDepth;
                        break;
                    default:
                        // Returning here leaves Depth and Body as they were, since both are
                        // assigned only after every check passes.
                        Trace("depth header value '{0}' is invalid.", header);
                        return false;
                }
            }

            // A body is parsed only when ContentLength is positive, so Body stays null for
            // requests without one.
            if (0 < request.ContentLength)
            {
                try
                {
                    using (var reader = XmlReader.Create(request.InputStream))
                    {
                        xml = new XmlDocument();
                        xml.Load(reader);
                    }
                }
                catch (Exception ex)
                {
                    Trace("failed to parse PROPFIND content: {0}", ex.Message);
                    return false;
                }
            }
            Depth = nDepth;
            Body = xml;
            return true;
        }

        public DAVPropFindArguments GetFindArguments()
        {
            DAVPropFindArguments result = new DAVPropFindArguments();
            if (Body != null)
            {
                // Without a body the arguments keep their constructor default, AllRequested true;
                // with one, only the root element's subtree is handed to ReadXml.
                result.ReadXml(Body.DocumentElement.CreateNavigator().ReadSubtree());
            }
            return result;
        }
    }
}
