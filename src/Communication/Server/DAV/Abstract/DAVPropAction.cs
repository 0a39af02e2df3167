/*
 * Holds the name and namespace URI that identify a DAV property; both are set once in the
 * constructor and are read-only afterwards.
 */
using Communication.Interfaces.DAV;
using Communication.Interfaces;
using Communication.Server.DAV.Data;
using Common;
using Communication.Server.DAV.Factory;

namespace Communication.Server.DAV.Abstract
{
    public abstract class DAVPropAction
    {
        public string Name { get; }
        public string NamespaceURI { get; }

        public DAVPropAction(string name,string namespaceuri)
        {
            Name = name;
            NamespaceURI = namespaceuri;
        }
    }
}
