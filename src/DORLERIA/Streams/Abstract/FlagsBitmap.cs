using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Streams.Abstract
{
	/// <summary>
	/// A bitmap of bit flags, where the zeroth flag is expressed in the lowest bit of the first byte.
	/// </summary>
	public abstract class FlagsBitmap
	{
		private readonly List<byte> _bytes;

		public byte[] Bytes => _bytes.ToArray();

		public FlagsBitmap()
		{
			_bytes = new List<byte>();
		}

		public FlagsBitmap(IEnumerable<byte> list)
		{
			_bytes = list.ToList();
		}

		public byte[] GetBytes()
		{
			return _bytes.ToArray();
		}

		/// <summary>
		/// Example: index 9 gives byte 1, bit 2. The first byte then gets 0x80 set, and 0x04 is set
		/// in the second byte.
		/// </summary>
		protected void SetBit(Int32 index, bool value)
		{
			// Encoding: seven data bits per byte, the high bit of a byte
			// marks that another byte follows.
			Int32 byteoffset = index / 7;
			Int32 bitoffset = index % 7;

			// Only the byte that was last before growing gets the continuation bit, so the final
			// byte always has its high bit clear.
			while (_bytes.Count <= byteoffset) {

				// Set the continuation bit of the last byte to indicate an extension.
				if (0 < _bytes.Count)
					_bytes[_bytes.Count - 1] |= 128;

				// Add an additional byte for the extension.
				_bytes.Add(0);
			}

			// Set the choosen bit.
			if (value)
				_bytes[byteoffset] |= (byte)(0x01 << bitoffset);
			else
				_bytes[byteoffset] &= (byte)~(0x01 << bitoffset);
		}

		protected bool GetBit(Int32 index)
		{
			Int32 byteoffset = index / 7;
			Int32 bitoffset = index % 7;
			// An index past the stored bytes reads as false rather than throwing.
			if (byteoffset < _bytes.Count)
				return 0 != (_bytes[byteoffset] & (byte)(0x01 << bitoffset));
			return false;
		}

	}
}
