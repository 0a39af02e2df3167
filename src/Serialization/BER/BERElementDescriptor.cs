using System;
using System.Collections;
using System.Linq;
using Common;

namespace Serialization.BER
{
    /// <summary>
    /// One member of a BER serialized type. The member is written as a constructed context element
    /// [n] (the Tag) that holds the encoded value; a null member is left out, so it keeps its
    /// default when read back.
    /// </summary>
    public abstract class BERElementDescriptor
    {
        public Tag Tag;
        public FieldOrPropertyMember Member;

        public void AppendTo(IBERSerializerContext context, BERNode parent, object owner)
        {
            object value = Member.GetValue(owner);

            if (value != null)
            {
                BERNode element = new BERNode(Tag);
                Write(context, element, value);
                parent.Nodes.Add(element);
            }
        }

        /// <summary>
        /// Adds the encoded value as the children of the context element.
        /// </summary>
        protected abstract void Write(IBERSerializerContext context, BERNode element, object value);

        public abstract object ParseFrom(IBERSerializerContext context, BERNode element);
    }

    public class BERStringElementDescriptor : BERElementDescriptor
    {
        protected override void Write(IBERSerializerContext context, BERNode element, object value)
        {
            element.Nodes.Add(BERNode.CreateUTF8String((string)value));
        }

        public override object ParseFrom(IBERSerializerContext context, BERNode element)
        {
            return element.Nodes[0].GetUTF8String();
        }
    }

    public class BERBinaryElementDescriptor : BERElementDescriptor
    {
        protected override void Write(IBERSerializerContext context, BERNode element, object value)
        {
            element.Nodes.Add(BERNode.CreateOctetString((byte[])value));
        }

        public override object ParseFrom(IBERSerializerContext context, BERNode element)
        {
            return element.Nodes[0].Value;
        }
    }

    public class BERLongElementDescriptor : BERElementDescriptor
    {
        protected override void Write(IBERSerializerContext context, BERNode element, object value)
        {
            element.Nodes.Add(BERNode.CreateSignedInteger((long)value));
        }

        public override object ParseFrom(IBERSerializerContext context, BERNode element)
        {
            return element.Nodes[0].GetInt64();
        }
    }

    /// <summary>
    /// GeneralizedTime in whole seconds; the value is written as given, not converted to UTC.
    /// </summary>
    public class BERDateTimeElementDescriptor : BERElementDescriptor
    {
        protected override void Write(IBERSerializerContext context, BERNode element, object value)
        {
            element.Nodes.Add(BERNode.CreateGeneralizedTime((DateTime)value));
        }

        public override object ParseFrom(IBERSerializerContext context, BERNode element)
        {
            return element.Nodes[0].GetGeneralizedTime();
        }
    }

    /// <summary>
    /// The numeric value of the enum as an INTEGER.
    /// </summary>
    public class BEREnumElementDescriptor : BERElementDescriptor
    {
        protected override void Write(IBERSerializerContext context, BERNode element, object value)
        {
            element.Nodes.Add(BERNode.CreateSignedInteger(Convert.ToInt64(value)));
        }

        public override object ParseFrom(IBERSerializerContext context, BERNode element)
        {
            return Enum.ToObject(Member.Type, element.Nodes[0].GetInt64());
        }
    }

    /// <summary>
    /// A nested object, encoded by the serializer under the tag of its own (run-time) type.
    /// </summary>
    public class BERObjectElementDescriptor : BERElementDescriptor
    {
        protected override void Write(IBERSerializerContext context, BERNode element, object value)
        {
            element.Nodes.Add(context.SerializeToNode(value));
        }

        public override object ParseFrom(IBERSerializerContext context, BERNode element)
        {
            return context.DeserializeFromNode(element.Nodes[0]);
        }
    }

    /// <summary>
    /// An array or list of objects: each item is a child of the context element, encoded under the
    /// tag of its own type. Read back into a new array or list of the member's type.
    /// </summary>
    public class BERCollectionElementDescriptor : BERElementDescriptor
    {
        protected override void Write(IBERSerializerContext context, BERNode element, object value)
        {
            foreach (object item in (IEnumerable)value)
            {
                element.Nodes.Add(context.SerializeToNode(item));
            }
        }

        public override object ParseFrom(IBERSerializerContext context, BERNode element)
        {
            object[] items = element.Nodes.Select(context.DeserializeFromNode).ToArray();
            Type type = Member.Type;

            if (type.IsArray)
            {
                Array array = Array.CreateInstance(type.GetElementType(), items.Length);
                Array.Copy(items, array, items.Length);
                return array;
            }

            IList list = (IList)Activator.CreateInstance(type);

            foreach (object item in items)
            {
                list.Add(item);
            }

            return list;
        }
    }
}
