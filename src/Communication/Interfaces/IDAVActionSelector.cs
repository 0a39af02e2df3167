/*
 * Registers action types per method name and picks an action for a DAV context.
 */
using System;

namespace Communication.Interfaces
{
    public interface IDAVActionSelector
    {
        void RegisterAction<T>(String method);

        IDAVAction SelectAction(Communication.Server.DAV.DAVContext davc);
    }
}
