using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace Serialization.S4450.TagMap
{
    /// <summary>
    /// One data member of a mapped type: its tag within the type, whether it may be absent, and
    /// the delegates that write and read it.
    /// </summary>
    public class Element
    {
        public FieldOrPropertyMember Member
        {
            get;
        }

        public string Name => Member.Name;

        public int Tag
        {
            get;
        }

        /// <summary>
        /// From the member's SerializerFlags attribute; a member without one is optional.
        /// </summary>
        public bool Optional
        {
            get;
        }

        public ElementRead Read
        {
            get;
        }

        public ElementWrite Write
        {
            get;
        }

        public Element(FieldOrPropertyMember member, int tag)
        {
            Member = member;
            Tag = tag;
            Optional = member.Info.GetCustomAttributes(typeof(SerializerFlagsAttribute), false).FirstOrDefault() is SerializerFlagsAttribute flags
                ? flags.Optional
                : true;
            Write = S4450SerializerBase.GetElementWriter(this);
            Read = S4450SerializerBase.GetElementReader(this);
        }

        /// <summary>
        /// The item type of a collection member: T of T[] or of an IEnumerable&lt;T&gt; such as
        /// List&lt;T&gt;.
        /// </summary>
        public Type GetElementType()
        {
            var type = Member.Type;
            if (type.IsArray)
                return type.GetElementType();
            var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable?.GetGenericArguments()[0]
                ?? throw new InvalidOperationException("E4450-21: member " + Name.Quote() + " of [" + Member.DeclaringType.FullName + "] is no typed collection.");
        }
    }
}
