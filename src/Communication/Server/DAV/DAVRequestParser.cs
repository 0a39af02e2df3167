/*
 * Turns an incoming WebDAV request into DAVRequestParameters. The HttpRequestBase overload reads
 * an XML body only for PROPFIND, PROPPATCH and LOCK and hands it to the XmlReader overload, which
 * picks a parser by the root element. It then fills Depth, If-None-Match, Timeout and Lock-Token
 * from the headers. A malformed Depth or Timeout header throws rather than being ignored.
 */
using System;
using System.Linq;
using System.Web;
using System.Xml;
using Common;
using Communication.Interfaces;
using Communication.Server.DAV.Abstract;
using Communication.Server.DAV.Data;
using Communication.Interfaces.DAV;

namespace Communication.Server.DAV
{
    public class DAVRequestParser : DAVObjectBase
    {
        /// <summary>
        /// Public and static, so changing it affects every parser; a body must be strictly shorter,
        /// so 65536 bytes itself fails the check.
        /// </summary>
        public static int MaximumRequestLength = 65536;

        public DAVRequestParser()
        {
        }

        public DAVRequestParameters Parse(HttpRequestBase request)
        {
            DAVRequestParameters parameters;
            // Bodies of other methods, and empty bodies, are never read; those requests get a
            // parameters object with no Document.
            if (IsStructuredMethod(request.HttpMethod) && 0 < request.ContentLength)
            {
                // The length limit is checked before any of the body is read.
                Check(request.ContentLength < MaximumRequestLength, "E4327-15: request length exceeded.");
                using (var reader = XmlReader.Create(request.InputStream))
                {
                    parameters = Parse(reader);
                }
            }
            else
            {
                parameters = new DAVRequestParameters();
            }
            // Headers are applied after the body so the header depth can overwrite the depth
            // stored on the propfind parameters.
            parameters.Depth = ParseDepthHeader(request);
            // The header depth is copied in only while the propfind depth is below int.MaxValue; a
            // Depth of "infinity" itself parses to int.MaxValue.
            if (parameters.PropertyFind!=null && parameters.PropertyFind.Depth<System.Int32.MaxValue)
            {
                parameters.PropertyFind.Depth = parameters.Depth;
            }
            parameters.IfNoneMatch = ParseETagList(request, "If-None-Match");
            parameters.Timeout = ParseTimeout(request, "Timeout");
            parameters.LockToken = ParseLockToken(request, "Lock-Token");
            return parameters;
        }

        public DAVRequestParameters Parse(XmlReader reader)
        {
            DAVRequestParameters parameters = new DAVRequestParameters();
            DAVXmlDocument document;

            // The document is attached to the result before loading so callers can reach the raw
            // XML through parameters.Document.
            parameters.Document = document = new DAVXmlDocument();

            document.Load(reader);
            var element = document.DocumentElement;
            Check(element != null, null);
            // Only a root in the "DAV:" namespace is dispatched; its local name decides which one
            // of LockInfo, PropertyPatch or PropertyFind gets filled, and the others stay unset.
            if ("DAV:" == element.NamespaceURI)
            {
                switch (element.LocalName)
                {
                    case "lockinfo":
                        parameters.LockInfo = ParseLockInfo(element, document.NM);
                        break;
                    case "propertyupdate":
                        parameters.PropertyPatch = ParsePropertyUpdate(element, document.NM);
                        break;
                    case "propfind":
                        parameters.PropertyFind = ParsePropertyFind(element, document.NM);
                        break;
                    default:
                        // An unknown DAV root element is only passed to Warning and leaves the
                        // parameters otherwise empty.
                        Warning(true, "W4327-18: request element " + element.LocalName.Quote() + " was not supported.");
                        break;
                }
            }
            else
            {
                Warning(true, "W4327-17: request namespace " + document.NamespaceURI.Quote() + " was not supported.");
            }
            return parameters;
        }

        private string ParseLockToken(HttpRequestBase request, string name)
        {
            string result = null;
            string headerValue = request.Headers[name];
            // A header that is empty or only whitespace yields null, the same as an absent one;
            // otherwise "<token>" and "token" give the same result.
            if(headerValue!=null)
            {
                if(!String.IsNullOrWhiteSpace(headerValue))
                {
                    //allows us to accept Lock-Token header value with or without angle brackets.
                    result = headerValue.Trim(' ', '\t', '<', '>');
                }
            }
            return result;
        }

        /// <summary>
        /// The first "Second-n" entry of the list is used, case-insensitive; a header without one,
        /// such as "Infinite" alone, throws.
        /// </summary>
        private TimeSpan? ParseTimeout(HttpRequestBase request, string name)
        {
            TimeSpan? result = null;
            string headerValue = request.Headers[name];
            if (headerValue != null)
            {
                headerValue = headerValue.ToLower();
                // Lowercasing first makes the match case-insensitive: "Infinite, Second-4100"
                // yields "second-4100", and Substring(7) below drops the seven-character "second-"
                // prefix.
                string entry = headerValue.Split(',').Select(e => e.Trim()).FirstOrDefault(e => e.StartsWith("second-"));
                long interval;
                if (entry != null)
                {
                    // UInt32.Parse throws on a non-numeric or out-of-range count. Ticks are 100 ns,
                    // so "Second-3600" gives 36,000,000,000 ticks, one hour.
                    interval = UInt32.Parse(entry.Substring(7));
                    interval = interval * 10000000L;
                } 
                else
                {
                    throw new NotSupportedException("E4330-08: @ParseTimeout format " + headerValue.Quote() + " not supported.");
                }
                result = new TimeSpan(interval);
            }
            return result;
        }

        private string[] ParseETagList(HttpRequestBase request, string name)
        {
            string[] result;
            string headerValue = request.Headers[name];
            if(headerValue != null)
            {
                // Empty entries from stray commas are dropped, and each entry loses surrounding
                // spaces, tabs and double quotes, so "a", "b" in quotes becomes a and b; an absent
                // header gives an empty array, never null.
                result = headerValue.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(e => ParseQuotedString(e)).ToArray();
            }
            else
            {
                result = new string[0];
            }
            return result;
        }


        private string ParseQuotedString(string argument)
        {
            return argument.Trim(' ', '"', '\t');
        }

        private DAVLockSpec ParseLockInfo(XmlElement root, XmlNamespaceManager nm)
        {
            var result = new DAVLockSpec();

            // Takes the first DAV-namespace child of lockscope; its local name must match a
            // DAVLockScope member name exactly, since Enum.TryParse is called without ignoreCase.
            XmlElement scopenode = root.SelectSingleNode("D:lockscope/D:*[1]", nm) as XmlElement;
            if (scopenode != null)
            {
                DAVLockScope scope;
                if (Enum.TryParse<DAVLockScope>(scopenode.LocalName, out scope))
                {
                    result.Scope = scope;
                }
                else
                {
                    // Scope then keeps the value DAVLockSpec starts with; a missing lockscope
                    // element has the same effect.
                    Warning(true, "W4327-19: lockscope specification " + scopenode.LocalName.Quote() + " was not accepted.");
                }
            }

            XmlElement locknode = root.SelectSingleNode("D:locktype/D:*[1]", nm) as XmlElement;
            if (locknode != null)
            {
                DAVLockType type;
                if (Enum.TryParse<DAVLockType>(locknode.LocalName, out type))
                {
                    result.LockType = type;
                }
                else
                {
                    Warning(true, "W4327-20: locktype specification " + locknode.LocalName.Quote() + " was not accepted.");
                }
            }

            // Only an owner given as an href is read; an owner written as plain text under D:owner
            // leaves Owner unset.
            XmlElement ownernode = root.SelectSingleNode("D:owner/D:href", nm) as XmlElement;
            if(ownernode!=null)
            {
                result.Owner = ownernode.InnerText?.Trim();
            }

            return result;
        }

        private DAVPropPatchParameters ParsePropertyUpdate(XmlElement root, XmlNamespaceManager nm)
        {
            DAVPropPatchParameters result = new DAVPropPatchParameters();
            // Only property names and namespaces are recorded, not their values; all set entries
            // are added before any remove entries, whatever order the body uses.
            foreach (XmlElement set in root.SelectNodes("D:set/D:prop/*", nm))
            {
                result.Set.Add(new DAVPropSet(set.LocalName, set.NamespaceURI));
            }
            foreach (XmlElement prop in root.SelectNodes("D:remove/D:prop/*", nm))
            {
                result.Remove.Add(new DAVPropRemove(prop.LocalName, prop.NamespaceURI));
            }
            return result;
        }

        private DAVPropFindParameters ParsePropertyFind(XmlElement root, XmlNamespaceManager nm)
        {
            DAVPropFindParameters result = new DAVPropFindParameters();

            // Every child element of each D:prop is added; allprop is checked separately, so a
            // body with both yields named properties and AllProperties true.
            foreach (XmlElement propnode in root.SelectNodes("D:prop", nm))
            {
                foreach (XmlElement node in propnode)
                {
                    result.AddProperty(node.LocalName, node.NamespaceURI);
                }
            }
            if (root.SelectSingleNode("D:allprop", nm) != null)
            {
                result.AllProperties = true;
            }
            return result;
        }

        private int ParseDepthHeader(System.Web.HttpRequestBase request)
        {
            int result;
            string header = request.Headers["Depth"];
            if(header != null)
            {
                switch(header.Trim().ToLower())
                {
                    case "0": result = 0; break;
                    case "1": result = 1; break;
                    // Infinity maps to int.MaxValue here, unlike DAVPropRequest, which uses -1; an
                    // absent header means depth 0.
                    case "infinity": result = int.MaxValue; break;
                    // Any value other than 0, 1 or infinity, after trimming and lowercasing,
                    // throws instead of falling back to a default.
                    default: throw new System.ArgumentException("E4329-24: depth header was not accepted.");
                }
            }
            else
            {
                result = 0;
            }
            return result;
        }

        private bool IsStructuredMethod(string argument)
        {
            bool result;
            // Case-insensitive: "propfind" and "PROPFIND" both count.
            var method = argument.ToUpper();
            if (method == "PROPFIND" || method == "PROPPATCH" || method == "LOCK")
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }
    }
}
