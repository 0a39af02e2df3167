/*
 * Models one BER/X.690 element as a tag plus either raw contents octets (primitive) or a list of
 * child elements (constructed), and converts it to and from bytes. Encoding is computed on demand:
 * EncodedLength and WriteTo add up the tag octets, the definite-form length octets and the data,
 * where a constructed node's data is its children's encodings written one after another. Static
 * Create helpers build common universal and context-specific elements. The Get methods decode a
 * primitive node's contents back into .NET values. BERNodeCollection holds the children, and
 * parsing is handed to BERNodeFactory.
 */
using System;
using Common;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace Serialization.BER
{
    [IncludeType(typeof(BERExtensions))]
    public class BERNode
    {
        /// <summary>
        /// Fixed at construction; whether the tag is constructed decides which of _value or _nodes
        /// the node may use.
        /// </summary>
        private Tag _tag;
        /// <summary>
        /// Raw contents octets of a primitive node; stays null for a constructed node and for a
        /// primitive built without a value.
        /// </summary>
        private byte[] _value;
        /// <summary>
        /// Created lazily by Nodes, so a constructed node that never had children keeps this null
        /// and encodes with a zero length.
        /// </summary>
        private BERNodeCollection _nodes;

        /// <summary>
        /// Two-digit-year pattern shared by CreateUTCTime and GetUTCTime; the trailing Z is
        /// appended and trimmed outside the pattern.
        /// </summary>
        private const string _utctimeformat = "yyMMddHHmmss";
        private const string _generalizedtimeformat = "yyyyMMddHHmmss";

        // construction

        public BERNode(Tag tag)
        {
            // No value is set, so a primitive built this way encodes with a zero length, and a
            // constructed one receives its children through Nodes.
            _tag = tag;
        }

        public BERNode(Tag tag, byte[] value)
        {
            _tag = tag;
            // Goes through the Value setter, so passing a constructed tag here throws instead of
            // storing the octets.
            Value = value;
        }

        public BERNode(ObjectIdentifier oid) // convenience for universal 6
        {
            _tag = UniversalTags.OBJECT_IDENTIFIER;
            Value = oid.GetBytes();
        }

        /// <summary>
        /// Decodes a complete encoding into a tree using a new BERNodeFactory and its default
        /// parser; failures surface as BERException from the factory.
        /// </summary>
        public static BERNode Parse(byte[] data)
        {
            return new BERNodeFactory().Parse(data);
        }

        public BERNodeCollection Nodes
        {
            get
            {
                // Guards primitives, so reading or adding children of a primitive node raises
                // BERException rather than handing out an unused list.
                if (!_tag.IsConstructed)
                {
                    throw new BERException("E3103-03: BER primitive element does not allow child nodes.");
                }

                if (_nodes == null)
                {
                    _nodes = new BERNodeCollection();
                }

                return _nodes;
            }
        }

        public byte[] Value
        {
            get
            {
                byte[] result;

                // For a constructed node the value is rebuilt from the children on every read, as
                // their full tag-length-value encodings joined together; it is never cached in
                // _value.
                if (this.Tag.IsConstructed)
                {
                    result = this.Nodes.GetOuterBytes();
                }
                else
                {
                    result = _value;
                }

                return result;
            }

            set
            {
                if (this.Tag.IsConstructed)
                {
                    throw new BERException("E3103-02: BER can not set the value of a constructed element.");
                }

                _value = value;
            }
        }

        public Tag Tag
        {
            get
            {
                return _tag;
            }
        }

        public int DataLength
        {
            get
            {
                int result = 0;

                // Checks _value before _nodes; only one can be set, because the Value setter
                // rejects constructed tags and Nodes rejects primitive tags. With neither set the
                // data length is 0.
                if (_value != null)
                {
                    result = _value.Length;
                }
                else if (_nodes != null)
                {
                    result = _nodes.EncodedLength;
                }

                return result;
            }
        }

        public int EncodedLength
        {
            get
            {
                int dlen = this.DataLength;

                // Tag octets plus length octets plus data. For example, a one-octet tag with 200
                // data octets gives 1 + 2 + 200 = 203, since 200 needs the long length form 0x81
                // 0xC8.
                return _tag.EncodedLength + CalculateEncodedLength(dlen) + dlen;
            }
        }

        public void WriteTo(Stream s)
        {
            // The length is computed before anything is written because the definite length
            // precedes the contents; children are then written recursively through the collection.
            int dlen = this.DataLength;

            _tag.WriteTo(s);
            WriteEncodedLength(s, dlen);

            if (_value != null)
            {
                s.Write(_value, 0, _value.Length);
            }
            else if (_nodes != null)
            {
                _nodes.WriteTo(s);
            }
        }

        public byte[] GetOuterBytes()
        {
            byte[] outer = null;

            // The node is written into a memory stream, which is rewound and read back in full to
            // give the tag, length and contents octets as one array.
            using (var ms = new MemoryStream())
            {
                this.WriteTo(ms);
                ms.Seek(0, SeekOrigin.Begin);

                outer = new byte[ms.Length];
                ms.Read(outer, 0, outer.Length);
            }

            return outer;
        }


        // the BER and X.690 length encoding scheme is an extended ASN1 format.
        // the first specification of the length field is one octet/byte.
        // the two formats are :
        // 1: a single octet with a length between 0 and 127.
        // 2: an initial octet, where the first bit is 1, and the remaining 7 bits are
        // the count of the following bytes that contain the length. The following bytes
        // are a network-byte order (big-endian) sequence of this many octets, where
        // the later octets are zero padded on the left.

        static private int CalculateEncodedLength(int length)
        {
            // Returns how many octets WriteEncodedLength emits: one for the short form, otherwise
            // one prefix octet plus the minimum number of big-endian length octets. For example,
            // 300 (0x012C) needs two length octets, giving 3. This count must agree with
            // WriteEncodedLength, because EncodedLength and the lengths of all enclosing nodes
            // depend on it.
            int result;

            if (length < 128)
            {
                result = 1;
            }
            else
            {
                result = 1;

                // Shifts the parameter right one byte at a time, counting the octets needed to
                // hold the value.
                for (; length > 0; length >>= 8)
                {
                    result++;
                }
            }

            return result;
        }

        static private void WriteEncodedLength(Stream s, int length)
        {
            // A negative length is refused before any octet is written.
            if (length < 0)
            {
                throw new BERException("invalid length value");
            }

            int encodingBytes;

            // Lengths from 0 to 127 use the short form, a single octet holding the value.
            if (length < 128)
            {
                encodingBytes = 1;
                s.WriteByte((byte)length);
            }
            else
            {
                encodingBytes = 0;

                // compute the minimum number of octets required for this length

                for (int s1 = length; s1 > 0; s1 >>= 8)
                {
                    encodingBytes++;
                }

                // emit the octet stream in big-endian (network byte order)

                s.WriteByte((byte)(0x80 | encodingBytes));

                // The prefix has its high bit set and the octet count in its low bits, and the
                // length octets follow from most to least significant. For 300 this emits 0x82,
                // 0x01, 0x2C.
                for (int i = encodingBytes; i > 0; )
                {
                    --i;

                    // The cast to byte keeps only the low eight bits of each shifted value, so
                    // each pass selects one octet.
                    s.WriteByte((byte)(length >> (i * 8)));
                }
            }
        }

        // BER value convenience creators

        public static BERNode CreateBoolean(bool value)
        {
            // True encodes as 0x01 and false as 0x00, one contents octet either way.
            return new BERNode(UniversalTags.BOOLEAN, new byte[] { (byte)(value ? 1 : 0) });
        }

        // big endian
        public static BERNode CreateUnsignedInteger(byte[] unpadded)
        {
            // Turns an unsigned big-endian magnitude into an INTEGER. A leading 0x00 is added only
            // when the top bit is set, so the two's-complement reading stays positive. For
            // example, 0xFF becomes 0x00 0xFF, while 0x7F stays as it is.
            byte[] value;

            // it has to be at least one byte long to get here, so index 0 will be valid
            if (unpadded[0] >= 0x80)
            {
                // the octets do not encode a positive integer because
                // the first bit of the first octet is not 0, so we need to pad a 0

                value = new byte[unpadded.Length + 1];
                // The new array is zero-filled, so copying to offset 1 leaves the 0x00 pad in
                // front.
                Array.Copy(unpadded, 0, value, 1, unpadded.Length);
            }
            else
            {
                // The caller's array becomes the node value without a copy.
                value = unpadded;
            }

            return new BERNode(UniversalTags.INTEGER, value);
        }

        public static BERNode CreateUnsignedInteger(ulong lval)
        {
            byte[] bdigits;

            // convert the value into a big-endian stream

            List<byte> bytes = new List<byte>();

            // Zero would otherwise produce no octets, so it is stored as a single 0x00.
            if (lval == 0)
            {
                bytes.Add(0);
            }

            // Collects octets least significant first, then reverses them into big-endian order;
            // 0x1234 yields 0x34, 0x12 and then 0x12, 0x34.
            for (; lval > 0x00;)
            {
                bytes.Add((byte)(lval & 0xff));
                lval >>= 8;
            }

            bytes.Reverse();

            // if this is a non-zero value, make sure we pad it so that it's not seen as a negative integer
            // BER/ASN.1 are all two's compliment notation numbers, so a MSB=1 bit indicates a negative value

            if (bytes[0] >= 0x80)
            {
                // For example, 200 (0xC8) becomes 0x00 0xC8.
                bytes.Insert(0, 0);
            }

            bdigits = bytes.ToArray();

            return new BERNode(UniversalTags.INTEGER, bdigits);
        }

        public static BERNode CreateSignedInteger(long lval, Tag tag = null)
        {
            // Nine octets hold any long plus one sign octet, filled from the end toward index 0.
            // Two traces: 128 writes 0x80 and stops with lval at 0, then the positive check
            // prepends 0x00, giving 0x00 0x80. -129 writes 0x7F and stops with lval at -1, then
            // the negative check prepends 0xFF, giving 0xFF 0x7F.
            byte[] bits = new byte[9];
            int index = bits.Length;

            // Stops once only sign bits remain (zero or minus one), so a sign check below adds an
            // octet only when needed. The shift is arithmetic, so once eight bytes are
            // consumed lval holds only sign bits.
            for (; (lval != 0) && (lval != -1) && (0 < index); lval >>= 8)
            {
                bits[--index] = (byte)lval;
            }

            // The loop wrote nothing when the value is zero or minus one, so one sign octet is stored instead.
            if (index == bits.Length)
            {
                bits[--index] = (byte)lval;
            }

            // After the loop lval is 0 or -1, so it carries the original sign, while msb is the
            // sign the stored octets would be read as.
            bool neg = (lval < 0);
            bool msb = ((bits[index] & 0x80) != 0);

            if (!neg && msb)
            {
                bits[--index] = 0;
            }
            else if (neg && !msb)
            {
                bits[--index] = 0xff;
            }

            // A caller-supplied tag replaces INTEGER; the contents octets are the same either way.
            tag = tag ?? UniversalTags.INTEGER;
            // Passes the first filled position and the count of filled octets to Extract.
            byte[] cbits = bits.Extract(index, bits.Length - index);

            return new BERNode(tag, cbits);
        }

        public static BERNode CreateIntegerFromUnsignedBEBytes(byte[] bdigits)
        {
            // Uses the same padding rule as CreateUnsignedInteger(byte[]), but the node gets a
            // copy made by ToArray, so later changes to the caller's array do not reach it.
            if ((bdigits[0] & 0x80) != 0x00)
            {
                int blen = bdigits.Length;
                byte[] cdigits = new byte[1 + blen];
                Array.Copy(bdigits, 0, cdigits, 1, blen);
                bdigits = cdigits;
            }

            return new BERNode(UniversalTags.INTEGER, bdigits.ToArray());
        }

        public static BERNode CreateBitString(byte[] unpadded)
        {
            // The zero-filled first octet is the BIT STRING unused-bits count, so the bits are
            // taken as a whole number of octets.
            byte[] value = new byte[unpadded.Length + 1];
            Array.Copy(unpadded, 0, value, 1, unpadded.Length);

            return new BERNode(UniversalTags.BIT_STRING, value);
        }

        public static BERNode CreateUTCTime(DateTime t)
        {
            // The DateTime's fields are formatted as they stand, with no conversion to UTC, into
            // twelve digits (two-digit year down to seconds) followed by Z. The invariant culture
            // keeps the digits and calendar fixed.
            string asn = t.ToString(_utctimeformat, System.Globalization.CultureInfo.InvariantCulture) + "Z";
            byte[] ascii = System.Text.Encoding.UTF8.GetBytes(asn);
            return new BERNode(UniversalTags.UTCTime, ascii);
        }

        public static BERNode CreateGeneralizedTime(DateTime t)
        {
            // Same as CreateUTCTime but with a four-digit year, giving fourteen digits plus Z;
            // fractional seconds are dropped by the pattern.
            string asn = t.ToString(_generalizedtimeformat, System.Globalization.CultureInfo.InvariantCulture) + "Z";
            byte[] ascii = System.Text.Encoding.UTF8.GetBytes(asn);
            return new BERNode(UniversalTags.GeneralizedTime, ascii);
        }

        // utility creation routines for general node types

        public static BERNode CreateSequence(params BERNode[] list)
        {
            BERNode top = new BERNode(UniversalTags.SEQUENCE);

            // OfType skips null entries, so null can be passed for absent elements; CreateSetOf
            // has no such filter.
            foreach (BERNode node in list.OfType<BERNode>())
            {
                top.Nodes.Add(node);
            }

            return top;
        }

        public static BERNode CreateSetOf(params BERNode[] list)
        {
            // Children keep the order given; nothing here sorts them.
            BERNode top = new BERNode(UniversalTags.SET_OF);

            foreach (BERNode node in list)
            {
                top.Nodes.Add(node);
            }

            return top;
        }

        public static BERNode CreateSetOf(Tag tag, params BERNode[] list)
        {
            // The tag is used as given and must be constructed, because Nodes throws for a
            // primitive tag.
            BERNode top = new BERNode(tag);

            foreach (BERNode node in list)
            {
                top.Nodes.Add(node);
            }

            return top;
        }

        public static BERNode CreateOctetString(byte[] s, Tag tag = null)
        {
            if (null == tag)
            {
                tag = UniversalTags.OCTET_STRING;
            }
            return new BERNode(tag, s);
        }

        public static BERNode CreateIA5String(string s, Tag tag = null) // convenience for universal 22
        {
            if (null == tag)
            {
                tag = UniversalTags.IA5String;
            }
            return new BERNode(tag, Encoding.ASCII.GetBytes(s));
        }

        public static BERNode CreateUTF8String(string s, Tag tag = null) // convenience for universal 12
        {
            if (null == tag)
            {
                tag = UniversalTags.UTF8String;
            }
            return new BERNode(tag, Encoding.UTF8.GetBytes(s));
        }

        public static BERNode CreateObjectIdentifier(ObjectIdentifier oid)
        {
            return new BERNode(UniversalTags.OBJECT_IDENTIFIER, oid.GetBytes());
        }

        public static BERNode CreateObjectIdentifier(string oidtext)
        {
            return BERNode.CreateObjectIdentifier(ObjectIdentifier.Parse(oidtext));
        }

        public static BERNode CreateContextSpecific(int tagnumber)
        {
            // Constructed context-class tag with no children yet; add them through Nodes or
            // WithNode.
            return new BERNode(new X690Tag(TagClass.CONTEXT, true, tagnumber));
        }

        public static BERNode CreateContextSpecific(int tagnumber, BERNode node)
        {
            BERNode cs = new BERNode(new X690Tag(TagClass.CONTEXT, true, tagnumber));
            cs.Nodes.Add(node);

            return cs;
        }

        public static BERNode CreateContextSpecificValue(int tagnumber, byte[] value)
        {
            // Primitive context-class tag whose own contents octets are the value.
            return new BERNode(new X690Tag(TagClass.CONTEXT, false, tagnumber), value);
        }

        public BERNode WithNode(BERNode node)
        {
            // Returns this node so calls can be chained; throws through Nodes when the tag is
            // primitive.
            this.Nodes.Add(node);
            return this;
        }

        public BERNode WithNodes(IEnumerable<BERNode> nodes)
        {
            this.Nodes.AddRange(nodes);
            return this;
        }

        // BER value extraction routines

        public ObjectIdentifier GetObjectIdentifier()
        {
            return new ObjectIdentifier(this.Value);
        }

        public byte[] GetUnsignedInteger()
        {
            byte[] result;

            // A leading 0x00 is the sign pad the creators above add, so it is stripped; a value
            // with any other first octet is returned as the same array.
            if (this.Value[0] == 0)
            {
                result = new byte[this.Value.Length - 1];
                Array.Copy(this.Value, 1, result, 0, result.Length);
            }
            else
            {
                result = this.Value;
            }

            return result;
        }

        public int GetInt32()
        {
            // Starting at -1 when the first octet's top bit is set sign-extends the value, and
            // each octet is then shifted in. For 0xFF 0x7F, the result is still -1 after the first
            // octet and -129 after the second. Octets beyond four shift out, leaving the low 32
            // bits, and an empty value gives 0.
            int result = 0;

            byte[] value = Value;

            if (value.Length > 0)
            {
                if ((value[0] & 0x80) != 0)
                {
                    result = -1;
                }

                for (int i = 0; i < value.Length; i++)
                {
                    result <<= 8;
                    result += value[i];
                }
            }

            return result;
        }

        public long GetInt64()
        {
            // Same sign-extending loop as GetInt32, done in 64 bits.
            long result = 0;

            byte[] value = Value;

            if (value.Length > 0)
            {
                if ((value[0] & 0x80) != 0)
                {
                    result = -1;
                }

                for (int i = 0; i < value.Length; i++)
                {
                    result <<= 8;
                    result += value[i];
                }
            }

            return result;
        }

        public long GetUnsignedInteger64()
        {
            long result = 0;

            byte[] value = Value;

            if (value.Length > 0)
            {
                if ((value[0] & 0x80) != 0)
                {
                    result = -1;
                }

                for (int i = 0; i < value.Length; i++)
                {
                    result <<= 8;
                    result += value[i];
                }
            }

            return result;
        }

        public ulong GetUInt64()
        {
            // No sign extension, so 0x00 0x80 and 0x80 both give 128; in a nine-octet value the
            // leading pad octet shifts out.
            ulong result = 0;

            byte[] value = Value;

            if (value.Length > 0)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    result <<= 8;
                    result += value[i];
                }
            }

            return result;
        }

        public byte[] GetBitString()
        {
            byte[] result;

            // first byte is number of bits used of last byte : don't care
            if (this.Value.Length > 0)
            {
                // Drops the leading unused-bits octet; an empty value has no such octet and is
                // refused.
                result = new byte[this.Value.Length - 1];
                Array.Copy(this.Value, 1, result, 0, result.Length);
            }
            else
            {
                throw new BERException("E4056-09: BER extraction of BIT STRING failed.");
            }

            return result;
        }

        public string GetIA5String()
        {
            return Encoding.ASCII.GetString(this.Value, 0, this.Value.Length);
        }

        public string GetUTF8String()
        {
            return Encoding.UTF8.GetString(this.Value, 0, this.Value.Length);
        }

        public bool GetBooleanValue()
        {
            // Exactly one contents octet is required, and any non-zero octet reads as true.
            if (this.Value.Length != 1)
            {
                throw new BERException("E4056-07: specified value is not a boolean.");
            }

            return (this.Value[0] != 0x00);
        }

        public DateTime GetUTCTime()
        {
            DateTime result;
            // Only trailing Z characters are trimmed, so offsets or fractional seconds fail the
            // exact parse and raise BERException. With no styles given, the result's Kind is
            // Unspecified.
            string text = this.GetUTF8String().TrimEnd('Z');

            if (!DateTime.TryParseExact(text, BERNode._utctimeformat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result))
            {
                throw new BERException("E4056-08: specified value is not a UTCTime.");
            }

            return result;
        }

        public DateTime GetGeneralizedTime()
        {
            DateTime result;
            string text = this.GetUTF8String().TrimEnd('Z');

            if (!DateTime.TryParseExact(text, BERNode._generalizedtimeformat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result))
            {
                throw new BERException("E4056-08: specified value is not a GeneralizedTime.");
            }

            return result;
        }
    }

    /// <summary>
    /// Child list of a constructed BERNode, adding encoding helpers on top of List&lt;BERNode&gt;.
    /// </summary>
    public class BERNodeCollection : List<BERNode>
    {
        // information

        public int EncodedLength
        {
            get
            {
                // Sum of each child's full tag-length-value size, which is the parent's contents
                // length.
                return this.Sum(node => node.EncodedLength);
            }
        }

        // construction

        public BERNodeCollection()
        {
        }

        public BERNodeCollection(IEnumerable<BERNode> nodes)
            : base(nodes)
        {
        }

        public void WriteTo(Stream s)
        {
            foreach (var node in this)
            {
                node.WriteTo(s);
            }
        }

        public byte[] GetOuterBytes()
        {
            // Hands WriteTo to Utility.GetOuterBytes; this is the byte form BERNode.Value returns
            // for a constructed node.
            return Utility.GetOuterBytes(this.WriteTo);
        }

        /// <summary>
        /// Returns the first child whose tag class and number match, or null. Only direct children
        /// are searched, and the constructed flag is not compared.
        /// </summary>
        public BERNode Lookup(int number, TagClass cls = TagClass.CONTEXT)
        {
            foreach (var node in this)
            {
                if (node.Tag.Class == cls && node.Tag.Number == number)
                {
                    return node;
                }
            }

            return null;
        }

    } // BERNodeCollection

} // namespace Serialization.BER
