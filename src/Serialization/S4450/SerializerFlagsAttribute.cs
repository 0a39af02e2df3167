using System;

namespace Serialization.S4450
{
    /// <summary>
    /// Marks a data member as optional or required, and may name an IBinarySerializerMethod type
    /// that writes and reads the member in place of the default writers. A member without the
    /// attribute is optional and uses the default writers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public class SerializerFlagsAttribute : Attribute
    {
        public bool Optional
        {
            get;
        }

        public Type Serializer
        {
            get;
        }

        public SerializerFlagsAttribute(bool optional, Type serializer)
        {
            Optional = optional;
            Serializer = serializer;
        }
    }
}
