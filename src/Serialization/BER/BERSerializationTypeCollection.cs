/*
 * Maps serializable classes to BER tags and to per-member element descriptors, using
 * BERSerializationAttribute on each class and on each serialized member. Every concrete class in
 * the collection is registered at construction into two dictionaries: one keyed by type for
 * serializing, one keyed by application tag for deserializing. Each member becomes an element
 * descriptor chosen by its .NET type and tagged with an explicit context tag.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using Common;

namespace Serialization.BER
{
    public class BERSerializationTypeCollection : TypeCollection
    {
        private readonly ITypeSet _typeset;
        private readonly Dictionary<Tag, BERTypeDescriptor> _tagmap = new Dictionary<Tag, BERTypeDescriptor>();
        private readonly Dictionary<Type, BERTypeDescriptor> _typemap = new Dictionary<Type, BERTypeDescriptor>();

        public BERSerializationTypeCollection(IEnumerable<Type> types) : base(types)
        {
            // Abstract classes, interfaces and value types are left out, so only concrete classes
            // can be looked up later.
            foreach (Type t in this.Where(t => t.IsClass && !t.IsAbstract))
            {
                RegisterType(t);
            }
        }

        /// <summary>
        /// The chained constructor registers all types before _typeset is stored; _typeset is used
        /// only in error messages.
        /// </summary>
        public BERSerializationTypeCollection(ITypeSet typeset) : this(typeset.GetTypes())
        {
            _typeset = typeset;
        }

        public BERTypeDescriptor GetDescriptor(Type type)
        {
            if (!_typemap.TryGetValue(type, out BERTypeDescriptor descriptor))
            {
                throw new ArgumentException($"E2063-12: type [{type.Name}] was not supported by BER type set [{_typeset}].");
            }

            return descriptor;
        }

        public BERTypeDescriptor GetDescriptor(Tag tag)
        {
            if (!_tagmap.TryGetValue(tag, out BERTypeDescriptor descriptor))
            {
                throw new ArgumentException($"E2063-11: BER tag [{tag}] is not mapped to a member of [{_typeset}].");
            }

            return descriptor;
        }

        private void RegisterType(Type type)
        {
            var descriptor = new BERTypeDescriptor();

            descriptor.Type = type;
            descriptor.Tag = TagFromAttribute(type);

            // Dictionary.Add throws ArgumentException on a repeated key, so two classes with the
            // same application number, or a type registered twice, stop construction.
            _tagmap.Add(descriptor.Tag, descriptor);
            _typemap.Add(type, descriptor);

            IEnumerable<BERElementDescriptor> elements =
                from m in type.GetDataMembers()
                select this.CreateElementDescriptor(m);

            // Sorting by context number fixes the order in which members are written, independent
            // of reflection order; because OrderBy is stable, equal numbers keep their relative
            // order.
            descriptor.Elements.AddRange(elements.OrderBy(m => m.Tag.Number)); // lol, bit of a hack with this arbitrary ordering ¯\_(ツ)_/¯
        }

        private BERElementDescriptor CreateElementDescriptor(FieldOrPropertyMember member)
        {
            // The type checks below run in order and the first match wins. String and byte[] come
            // before the IEnumerable test because both implement IEnumerable, and collections come
            // before the general class test because they are classes. Enums are tried after
            // classes, and other value types such as int or bool reach NotImplementedException.
            Tag tag = TagFromAttribute(member.Info);
            Type memberType = member.Type;
            BERElementDescriptor element;

            // special case the common primitive types in the context of type resolution

            if (memberType == typeof(string))
            {
                element = new BERStringElementDescriptor();
            }
            else if (memberType == typeof(byte[]))
            {
                element = new BERBinaryElementDescriptor();
            }
            else if (memberType == typeof(long))
            {
                element = new BERLongElementDescriptor();
            }
            else if (memberType == typeof(DateTime))
            {
                element = new BERDateTimeElementDescriptor();
            }
            else if (typeof(IEnumerable).IsAssignableFrom(memberType)) // has to come before IsClass, since this matches
            {
                element = new BERCollectionElementDescriptor();
            }
            else if (memberType.IsClass)
            {
                element = new BERObjectElementDescriptor();
            }
            else if (memberType.IsEnum)
            {
                element = new BEREnumElementDescriptor();
            }
            else
            {
                throw new NotImplementedException();
            }

            element.Tag = tag;
            element.Member = member;

            return element;
        }

        private Tag TagFromAttribute(System.Type type)
        {
            BERSerializationAttribute attr = type.GetCustomAttribute<BERSerializationAttribute>() ?? throw new Exception($"E2197-24: missing BER tag for [{type.Name}].");
            // Each class gets a constructed application-class tag carrying its attribute number; a
            // class without the attribute stops registration.
            return new Tag(TagClass.APPLICATION, true, attr.Number);
        }

        private Tag TagFromAttribute(MemberInfo member)
        {
            Type type = member.DeclaringType;
            BERSerializationAttribute attribute = member.GetCustomAttribute<BERSerializationAttribute>();

            if (attribute == null)
            {
                throw new Exception($"E2197-25: missing BER tag for member [{type.Name}.{member.Name}].");
            }

            // Members must carry a context attribute, and the tag is always constructed, so every
            // member value is wrapped in its own explicit context element.
            if (!attribute.IsContext)
            {
                throw new Exception($"expected context tag for member [{type.Name}.{member.Name}].");
            }

            return new Tag(TagClass.CONTEXT, true, attribute.Number);
        }
    }
}
