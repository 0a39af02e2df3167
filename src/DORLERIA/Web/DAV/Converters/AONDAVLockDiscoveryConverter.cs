/*
 * Builds a WebDAV lockdiscovery property document. Its prop root holds one lockdiscovery element,
 * with an activelock child for each lock handle that lists the lock type, scope, owner href and
 * token href.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Communication.Server.DAV;

using DORLERIA.Collections;

namespace DORLERIA.Web.DAV.Converters
{
    /// <summary>
    /// Converts ILockHandle instances into a DAVXmlDocument instance.
    /// </summary>
    internal class AONDAVLockDiscoveryConverter
    {
        public static DAVXmlDocument Convert(IEnumerable<ILockHandle> lockhandles)
        {
            DAVXmlDocument     result = new DAVXmlDocument();
            XmlElement              p = result.Initialize("prop");
            XmlElement             ld = result.CreateDAVElement(p, "lockdiscovery");

            // An empty sequence still yields a prop with an empty lockdiscovery element.
            foreach (ILockHandle lh in lockhandles)
            {
                EmitActiveLock(result, ld, lh);
            }

            return result;
        }

        private static void EmitActiveLock(DAVXmlDocument result, XmlElement ld, ILockHandle lh)
        {
            XmlElement al = result.CreateDAVElement(ld, "activelock");

            // Every lock is reported as a write lock; only the scope varies, chosen from
            // IsExclusive.
            result.CreateDAVElement(al, "locktype", null, e => result.CreateDAVElement(e, "write"));
            result.CreateDAVElement(al, "lockscope", null, e => result.CreateDAVElement(e, lh.IsExclusive ? "exclusive" : "shared"));
            result.CreateDAVElement(al, "owner", null, e => result.CreateDAVElement(e, "href", lh.Owner));
            result.CreateDAVElement(al, "locktoken", null, e => result.CreateDAVElement(e, "href", lh.Token));
        }
    }
}
