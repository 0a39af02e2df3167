/*
 * Holds a private static array of the DAVLockType and DAVLockScope types inside an internal class
 * with no other members.
 */
using System.Xml.Serialization;

namespace Communication.Interfaces.DAV
{
    // ReSharper disable InconsistentNaming
    internal class DAVInterfaceTypeSet
    {
        private static readonly System .Type[] _type = new[] {
            typeof(DAVLockType),
            typeof(DAVLockScope),
        };
        // ReSharper restore InconsistentNaming
    }
}
