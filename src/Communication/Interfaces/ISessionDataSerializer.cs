/*
 * Converts session objects to a content type plus bytes and back; GetContentType reports the type
 * for a given purpose.
 */
using System;

namespace Communication.Interfaces
{
    [Common.ObjectFactoryAttribute]
    public interface ISessionDataSerializer
    {
        String GetContentType(Object purpose);
        void Serialize(Object sessionobject, out String contenttype, out Byte[] content);
        Object Deserialize(String contenttype, Byte[] content);
    }
}
