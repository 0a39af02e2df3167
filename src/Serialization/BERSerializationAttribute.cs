using System;

namespace Serialization
{
    /// <summary>
    /// Names the BER tag number of a type or member for BERSerializer: on a field or property it is
    /// the context tag [n] of the member, on a class the application tag of the type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property)]
    public class BERSerializationAttribute : Attribute
    {
        public int Number { get; }

        /// <summary>
        /// True for the plain form, which names a member's context tag; derived forms (such as the
        /// protocol attribute) name the application tag of a type.
        /// </summary>
        public bool IsContext => GetType() == typeof(BERSerializationAttribute);

        public BERSerializationAttribute(int number)
        {
            Number = number;
        }
    }
}
