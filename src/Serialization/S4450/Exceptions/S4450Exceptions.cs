using System;

namespace Serialization.S4450.Exceptions
{
    /// <summary>
    /// A required element holds no value.
    /// </summary>
    public class DataElementRequiredException : Exception
    {
        public DataElementRequiredException(string message) : base(message) { }
    }

    /// <summary>
    /// An element value is not of the type its writer expects.
    /// </summary>
    public class DataElementTypeException : Exception
    {
        public DataElementTypeException(string message) : base(message) { }
    }

    /// <summary>
    /// A tag read is not in the map, or the map gives one tag to two types.
    /// </summary>
    public class InvalidTagException : Exception
    {
        public InvalidTagException(string message) : base(message) { }
    }

    /// <summary>
    /// The version header read does not match the map's version.
    /// </summary>
    public class SerializerVersionException : Exception
    {
        public SerializerVersionException(string message) : base(message) { }
    }
}
