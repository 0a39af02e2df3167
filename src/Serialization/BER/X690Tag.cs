using System;

namespace Serialization.BER
{
	public class X690Tag : Tag
	{
		/// <summary>
		/// Constructor for regular tag.
		/// </summary>
		/// <param name="cls">UNIVERSAL, CONTEXT, APPLICATION or PRIVATE.</param>
		/// <param name="constructed">True if the contents are constructed.</param> 
		/// <param name="number">Tag Number.</param>
		public X690Tag(TagClass cls, bool constructed, int number) : base(cls, constructed, number)
		{
		}


		/// <summary>
		/// Constructor for this tag denoted by a multi-byte-encoding.
		/// </summary>
		/// <param name="tagBytes">Value of tag.</param>
		public X690Tag(byte[] tagBytes)
		{
			// Copies the input so the tag does not share the caller's array.
			_bytes = new byte[tagBytes.Length];
			tagBytes.CopyTo(_bytes, 0);

			// 8.1.2x A tag whose number is in the range zero to 30 inclusive will be encoded as a single identifier octet with...
			//  8.1.2.2 The class of the type, as specified in 8.1.2.3; 
			//  8.1.2.3 If the encoding is constructed, bit 6 shall be 1; if the encoding is primitive, bit 6 shall be 0; 
			IsConstructed = 0 != (_bytes[0] & 0x20);
			Class = (TagClass)(_bytes[0] >> 6);

			if(1==_bytes.Length)
			{
				// A single octet carries the number in its low five bits.
				Number = _bytes[0] & 0x1F;
				return;
			}
			// 8.1.2.4 When tag number is 31 or greater -> multi-byte representation
			// [1] big-endian...
			Number = 0;

			// Later octets are big-endian base-128 with the continuation bit masked off. For
			// example, 0x81 0x48 gives 200.
			for (int i = 1; i < _bytes.Length; i++) {
				this.Number = (this.Number << 7) + (_bytes[i] & 0x7f);
			}
		}
	}
}
