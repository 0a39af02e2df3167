using Common;
using System;

namespace DORLERIA.Exceptions
{
    /// <summary>
    /// Indicates that the serializer failed to deserialize a change set XMLChange element.
    /// </summary>
    public class XmlChangeSetSerializationException :
        ChangeSetSerializationException
    {
        /// <summary>
        /// Construct an instance of this class
        /// </summary>
        public XmlChangeSetSerializationException(string message, System.Exception? inner = null)
            : base(message, inner)
        {
        }
    }
}
