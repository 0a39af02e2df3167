using System;
using System.IO;

namespace Serialization.BER
{
	/// <summary>
	/// Represents binary encoded data.
	/// </summary>
	public class Tag : GenericTag
	{
		/// <summary>
		/// Raw binary represenation of tag.
		/// </summary>
		protected byte[] _bytes;

		/// <summary>
		/// Gets a value indicating whether the data which is prefixed by the tag is constructed or not.
		/// </summary>
		public bool IsConstructed { get; protected set; }

		/// <summary>
		/// Length of tag, in bytes.
		/// </summary>
		public int EncodedLength => this.GetBytes().Length;

		/// <summary>
		/// A tag can be one of context sensitive (CONTEXT), universal (UNIVERSAL), program-wide (APPLICATION),
		/// or private (PRIVATE).
		/// </summary>
		public TagClass Class { get; protected set; }

		/// <summary>
		/// Ordinal identifier of tag.
		/// References class variable DEFINITION, serving as sort of an index.
		/// </summary>
		public int Number { get; protected set; }

		/// <summary>
		/// True if this tag equals the end tag.
		/// </summary>
		public bool IsEndTag => this == EndTag;

		/// <summary>
		/// End-of-contents tag (universal, primitive, number zero).
		/// </summary>
		public static Tag EndTag = new X690Tag(TagClass.UNIVERSAL, false, 0);
		
		/// <summary>
		/// Constructor for subclasses.
		/// </summary>
		protected Tag() { }

		/// <summary>
		/// Constructor for Tag.
		/// </summary>
		/// <param name="cls">UNIVERSAL, CONTEXT, APPLICATION or PRIVATE.</param>
		/// <param name="constructed">False if contents are simple data (textstring,integer...). True if contents are complex tag structures.</param>
		/// <param name="number">Tag Number.</param>
		public Tag(TagClass cls, bool constructed, int number)
		{
			this.Class = cls; // UNIVERSAL, CONTEXT, APPLICATION, PRIVATE
			this.IsConstructed = constructed; // True if constructed encoding.
			this.Number = number; // Tag number used by enclosing encodings.

			// identifier octets for integer tag numbers <=30
			int identifierOctets = 0;
			// Identifier octet layout: class in the top two bits, constructed flag 0x20, number in
			// the low five bits.
			int encodingClass = constructed ? 0x20 : 0;
			encodingClass |= ((int)cls) << 6;

			// encode immediately
			if(number < 31)
			{
				// one identifier octet
				_bytes = new byte[1];
				_bytes[0] = (byte)(encodingClass | number);
				return;
			}

			// identifier octets for integer tags >30
			// [1] Section 8.1.2.4
			identifierOctets = 1;
			// Counts base-128 digits plus the leading octet. For example, 200 has two digits, so
			// three octets.
			for(int i = number; 0 < i; i /= 128)
			{
				identifierOctets++;
			}

			// identifier octets are encoded in reverse order
			_bytes = new byte[identifierOctets];
			_bytes[0] = (byte)(encodingClass | 0x1F);
			// Fills from the end. Every digit but the last gets 0x80, so 200 becomes [cls|0x1F,
			// 0x81, 0x48].
			for(int offset = identifierOctets, i = number; 0 < i; i /= 128)
			{
				byte b = (byte)(i & 0x7F);
				if(offset < identifierOctets) b |= 0x80;
				_bytes[--offset] = b;
			}
		}

		/// <summary>
		/// Parses the tag from a bigger buerafer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="length">The length.</param>
		/// <returns></returns>
		public static Tag Parse(TagMode mode, byte[] buffer, int offset, int length)
		{
			// Copies the slice so the tag does not share the caller's buffer.
			var bytes = new byte[length];
			Array.Copy(buffer, offset, bytes, 0, length);
			return Tag.Parse(mode, bytes);
		}

		/// <summary>
		/// Does the parser thing...
		/// </summary>
		/// <param name="buffer">The tlv.</param>
		/// <returns></returns>
		public static Tag Parse(TagMode mode, byte[] buffer)
		{
			switch(mode)
			{
			case TagMode.X690:
				return new X690Tag(buffer); 
			}
			// Only X690 is handled, and any other mode throws.
			throw new NotSupportedException("E4570-11: tag mode " + mode.ToString() + " was not supported.");
		}

		/// <summary>		
		/// Return the encoded value of the tag.
		/// </summary>
		/// <returns>Tag in encoded form, for appending(!) to an encoded byte stream.</returns>
		public override byte[] GetBytes() => _bytes;

		/// <summary>
		/// Writes this tag to a stream.
		/// </summary>
		/// <param name="s"></param>
		public void WriteTo(Stream s) => s.Write(this.GetBytes());

		/// <summary>
		/// Get the name of the tag.
		/// For instance, return "SEQUENCE" for the sequence tag.
		/// </summary>
		/// <returns>Type name of tag as a C++ style identifier string.</returns>
		public string GetASN1Name()
		{
			// [1] to find name we use both the registered tag set and the builtin tag set
			TagDescriptor des;
			// A descriptor registered in the context takes precedence over the builtin universal
			// names.
			if(null!=(des = BERTagContext.GetDescriptor(this))) return des.Name;
			return TagNameMap.UniversalTagNames.GetASN1Name(this);
		}

		/// <summary>
		/// Returns the basic data type of the value of this node.
		/// </summary>
		/// <returns></returns>
		public TagDataFormat GetDataFormat()
		{
			// [1] this may be problematic when a custom tag has a different meaning than a universal tag
			TagDescriptor des = BERTagContext.GetDescriptor(this);
			// Falls back to the universal set. A tag known to neither reports undefined.
			if(null==des) des = TagSet.Universal.GetDescriptor(this);
			if(null!=des) return des.EncodeAs;
			return TagDataFormat.undefined;
		}

		/// <summary>
		/// Returns a string with the ASN1 name of the tag.
		/// </summary>
		/// <returns></returns>
		public override string ToString() => GetASN1Name();

		/// <summary>
		/// 8.1.2 Identifier octets. 8.1.2.2c If the encoding is primitive, it shall be encoded in the first subsequent octet, and the length of the contents octets shall be zero;
		/// 8.1.2.2 The class of the type, as specified in 8.1.2.3;
		/// 8.1.2.3 If the encoding is constructed, bit 6 shall be 1; if the encoding is primitive, bit 6 shall be 0;
		/// 8.1.2.4 ... the sequence commences with the least significant bits of the binary encoding...
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns>Returns true if the tag encoding is extended by one or more bytes.</returns>
		protected bool ValidateAndExtractFirstByte()
		{
			if(null==_bytes) throw new ArgumentNullException("bytes");
			if(_bytes.Length<1) throw new ArgumentException("bytes parameter must contain at least one byte.");

			byte first = _bytes[0];
			this.IsConstructed = 0!=(0x20 & first);
			// The top two bits of the first octet give the class.
			this.Class = (TagClass) (first>>6);

			// tag number extended in following bytes?
			return 0x1F == (0x1F & first);
		}
	}
}
