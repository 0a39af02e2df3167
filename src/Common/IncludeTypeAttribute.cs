using System;

namespace Common
{
    /// <summary>
    /// Names types that go with the marked type: a composite type set lists them with its own
    /// types, and naming them keeps their assembly referenced.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct, AllowMultiple = true)]
    public class IncludeTypeAttribute : Attribute
    {
        public Type[] Types
        {
            get;
        }

        public IncludeTypeAttribute(params Type[] types)
        {
            this.Types = types;
        }
    }
}
