using System;

namespace Common
{
    /// <summary>
    /// Marks a type, field or property that <see cref="ObjectDebugFormatter"/> prints on one line
    /// through its ToString() instead of listing its members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property)]
    public class ObjectDebugCompactAttribute : Attribute
    {
    }
}
