using System;
using System.Collections.Generic;
using Common;
using Communication.Server.DAV.Actions;

namespace Communication.Server.DAV
{
    /// <summary>
    /// The DAV actions; the selector maps each to the HTTP method its name carries after "DAV_".
    /// </summary>
    public class DAVActionTypeSet : ITypeSet
    {
        private static readonly Type[] _types = new Type[]
        {
            typeof(DAV_OPTIONS),
            typeof(DAV_PROPFIND),
            typeof(DAV_PROPPATCH),
            typeof(DAV_GET),
            typeof(DAV_HEAD),
            typeof(DAV_PUT),
            typeof(DAV_DELETE),
            typeof(DAV_MKCOL),
            typeof(DAV_COPY),
            typeof(DAV_MOVE),
            typeof(DAV_LOCK),
            typeof(DAV_UNLOCK),
        };

        public IEnumerable<Type> GetTypes() => _types;
    }
}
