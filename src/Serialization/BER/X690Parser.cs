using System;

namespace Serialization.BER
{
	/// <summary>
	/// BER identifier octets and octets for length fields are decoded here, nothing else.
	/// 
	/// This parser is a pull parser working on the level of the identifier block(tag) and
	/// the length field free. The user is responsible for pulling raw data from
	/// the input - but from the container contents only.
	/// 
	/// On parser constructed we enter the root container, so user has to call
	/// DecodeTagAndLength() right away.
	/// </summary>
	public class X690Parser : TLVParserBase
	{
		// decodes tag and length, given a function to retreive input bytes
		public static (Tag, int) DecodeTagAndLength(Func<byte> input)
		{
			// start with length field
			int phase = 1;
			byte[] tag = new byte[16];
			int tagLength = 0;
			int length = 0;
			int moreLengthBytes = 0;
			while(0 < phase)
			{
				byte c = input();
				switch(phase)
				{
				// state one: identifier octets
				case 1:
					tag[tagLength++] = c;
					if(0x1F == (0x1F & c))
						phase = 2;
					else
						phase = 3;
					break;
				// state two: additional tag bytes follow
				case 2:
					tag[tagLength++] = c;
					if(0x80 != (0x80 & c))
						phase = 3;
					break;
				// state three: length field
				case 3:
					if(0 == (0x80 & c))
					{
						length = c;
						phase = 0;
					}
					else
					{
						// Long form: the low seven bits give the count of length octets. A count
						// of zero, the indefinite form, throws NotSupportedException.
						moreLengthBytes = (c & 0x7F);
						if(0 < moreLengthBytes)
						{
							phase = 4;
						}
						else
							throw new NotSupportedException();
					}
					break;
				// state four: additional length bytes follow
				case 4:
					// Guards the shift by 8 against int overflow.
					if(length > (int.MaxValue >> 8))
						throw new BERException("length field invalid", null);
					length = (length << 8) + c;
					moreLengthBytes--;
					if(0 >= moreLengthBytes)
						phase = 0;
					break;
				}
			}
			// Trims the scratch buffer to the identifier octets actually read.
			tag = Common.ByteArrayExtensions.Extract(tag, 0, tagLength);
			return (new X690Tag(tag), length);
		}

		// encode tag and length, given a function to actually write out the bytes for the encoding
		public static void EncodeTagAndLength(Tag tag, int length, Action<byte[]> output)
		{
			int lengthLength = 0;
			byte[] lengthBytes = new byte[16];

			// identifier octets
			output(tag.GetBytes());

			// length bytes, check if simple length form
			if(length < 0x80)
			{
				// Short form for lengths 0 to 127.
				lengthBytes[lengthLength++] = (byte)length;
			}
			else
			{
				// Collects bytes least significant first, appends 0x80 plus the count, then
				// reverses. For example, 300 becomes 0x82 0x01 0x2C.
				for(int i = length; 0 < i;)
				{
					byte l = (byte)i;
					i >>= 8;
					lengthBytes[lengthLength++] = l;
				}
				lengthBytes[lengthLength] = (byte)(0x80 + lengthLength);
				lengthLength++;
				Array.Reverse(lengthBytes, 0, lengthLength);
			}
			lengthBytes = Common.ByteArrayExtensions.Extract(lengthBytes, 0, lengthLength);
			output(lengthBytes);
		}
	}
}
