/*
 * Converts objects to and from BER using the descriptors in a BERSerializationTypeCollection.
 * Serializing looks up the object's runtime type, creates a node with the class's application tag
 * and lets each element descriptor append its member, in descriptor order. Deserializing reverses
 * this: it chooses the class from the root tag and matches each child to an element by its context
 * tag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Common;

namespace Serialization.BER
{
    public class BERSerializer : IBERSerializerContext
    {
        private readonly BERSerializationTypeCollection _types;

        public virtual BERSerializationTypeCollection Types { get { return _types; } }

        public BERSerializer(BERSerializationTypeCollection types)
        {
            _types = types ?? throw new ArgumentNullException();
        }

        public BERSerializer(IEnumerable<Type> types)
        {
            _types = new BERSerializationTypeCollection(types);
        }

        public virtual byte[] Serialize(object m)
        {
            return SerializeToNode(m).GetOuterBytes();
        }

        public BERNode SerializeToNode(object m)
        {
            Type type = m.GetType();
            BERTypeDescriptor descriptor = Types.GetDescriptor(type);

            BERNode result = new BERNode(descriptor.Tag);

            foreach (BERElementDescriptor element in descriptor.Elements)
            {
                element.AppendTo(this, result, m);
            }

            return result;
        }

        public virtual object Deserialize(byte[] buffer)
        {
            BERNode node = BERNode.Parse(buffer);
            return this.DeserializeFromNode(node);
        }

        public object DeserializeFromNode(BERNode node)
        {
            Tag tag = node.Tag;

            BERTypeDescriptor type = Types.GetDescriptor(tag);
            // Needs a public parameterless constructor; members with no matching child keep
            // whatever values that constructor leaves.
            object result = Activator.CreateInstance(type.Type);

            foreach (BERNode child in node.Nodes)
            {
                // A child whose tag no element declares throws, so unknown members are not
                // skipped.
                BERElementDescriptor element = type.GetElement(child.Tag);
                object value = element.ParseFrom(this, child);
                element.Member.SetValue(result, value);
            }

            return result;
        }

    }
}
