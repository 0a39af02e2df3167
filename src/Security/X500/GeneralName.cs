/*
 * Holds one X.509 general name as a context-specific tag plus a value. The value is a string for
 * email, DNS and URI names, or a DistinguishedName for directory names. The tag number is read as
 * a GeneralNameKind. The name can be read from a BER node and written back to one with the
 * matching form.
 */
using Common;
using Serialization.BER;
using System;

namespace Security.X500
{
    /// <summary>
    /// Represents a general name.
    /// </summary>
    public class GeneralName
    {
        private Tag _tag = null;
        private object _value;
        public GeneralName(BERNode node)
        {
            FromNode(node);
        }

        public GeneralName(Uri uri)
        {
            // Context tag 6 is the uniformResourceIdentifier choice of GeneralName in X.509.
            this._tag = new X690Tag(TagClass.CONTEXT, false, 6);
            this._value = uri.ToString();
        }

        public GeneralName(GeneralNameKind kind, string text)
        {
            // Any kind is accepted. Because the value is a string, ToNode writes it as UTF-8 bytes
            // under that kind's tag.
            this._tag = new X690Tag(TagClass.CONTEXT, false, (int)kind);
            this._value = text;
        }

        /// <summary>
        /// Gets a string representation of information in the general name.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Gives the string name, or the DistinguishedName's ';'-separated text for a directory
            // name.
            return _value.ToString();
        }

        /// <summary>
        /// Initializes the name from a BER node.
        /// </summary>
        /// <param name="node"></param>
        public void FromNode(BERNode node)
        {
            // Tags of any class other than context-specific throw.
            if (node.Tag.Class != TagClass.CONTEXT)
            {
                throw new Exception("E2109-01: expected context specific tag.");
            }
            _tag = node.Tag;
            switch ((GeneralNameKind)node.Tag.Number)
            {
                case GeneralNameKind.rfc822Name:
                case GeneralNameKind.dNSName:
                case GeneralNameKind.uniformResourceIdentifier:
                    _value = node.GetUTF8String();
                    break;
                case GeneralNameKind.directoryName:
                    // A directory name is explicitly wrapped, so the DN sequence is the node's
                    // first child.
                    _value = new DistinguishedName(node.Nodes[0]);
                    break;
                default:
                    // Any other tag number throws NotImplementedException.
                    throw new NotImplementedException(string.Format("general name tag {0} is not supported.", node.Tag.Number));
            }
        }

        public BERNode ToNode()
        {
            if (_value is string)
            {
                // String values go out as UTF-8 bytes under the tag they were read or built with.
                return new BERNode(_tag, (_value as string).ToUTF8());
            }
            else if(_value is DistinguishedName)
            {
                var dnseq = (_value as DistinguishedName).ToNode();
                // Directory names get a new directoryName context wrapper around the DN sequence,
                // matching the explicit wrapping that FromNode unwraps.
                return BERNode.CreateContextSpecific((int)GeneralNameKind.directoryName, dnseq);
            }
            else
            {
                throw new System.ArgumentException("E2109-02: cannot convert [" + _value?.ToString() + "].");
            }
        }
    }
}
