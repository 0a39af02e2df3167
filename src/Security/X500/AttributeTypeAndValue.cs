/*
 * Holds one distinguished-name attribute: an object identifier and a string value. It is built
 * from a decoded BER pair or from given values, and written back as a SEQUENCE holding the
 * identifier and a UTF8String.
 */
using Serialization.BER;
using System;
using System.Text;

namespace Security.X500
{
    /// <summary>
    /// Defines a pair (type, value).
    /// </summary>
    public class AttributeTypeAndValue
    {
        public ObjectIdentifier Type { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// For types without a short name, Name is the identifier's string form.
        /// </summary>
        public string Name => AttributeNameRFC2253.GetName(this.Type);

        public  AttributeTypeAndValue(BERNode node)
        {
            // The first child node must be the identifier and the second the value. The value
            // bytes are decoded as UTF-8 whatever string tag they carry.
            Type = new ObjectIdentifier(node.Nodes[0].Value);
            Value = System.Text.Encoding.UTF8.GetString(node.Nodes[1].Value);
        }

        /// <summary>
        /// Construct with provided values.
        /// </summary>
        /// <param name="oid"></param>
        /// <param name="value"></param>
        public AttributeTypeAndValue(ObjectIdentifier oid, string value)
        {
            // A null or empty value throws ArgumentException.
            if(string.IsNullOrEmpty(value))
            {
                throw new ArgumentException();
            }
            Type = oid;
            Value = value;
        }

        public AttributeTypeAndValue(string soid, string value) : this(ObjectIdentifier.Parse(soid), value)
        { }

        public BERNode ToNode()
        {
            return new BERNode(UniversalTags.SEQUENCE)
            {
                Nodes =
                {
                    new BERNode(Type),
                    new BERNode(UniversalTags.UTF8String, Encoding.UTF8.GetBytes(Value))
                }
            };
        }
    }
}
