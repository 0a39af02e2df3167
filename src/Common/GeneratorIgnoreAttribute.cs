using System;

namespace Common
{
    /// <summary>
    /// Marks a type that the code generator skips.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Enum)]
    public class GeneratorIgnoreAttribute : Attribute
    {
    }
}
