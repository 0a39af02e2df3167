using System;
using System.Collections.Generic;

namespace Serialization.BER
{
	/// <summary>
	/// A TLV is basically a pre-parser for X.690 encoding. It is just a start to implement a
	/// streaming parser for BER. It computes the effective length of every element in the input (which
	/// might be pretty large), so you can copy the value of that element to somewhere else when
	/// it arrives.
	/// </summary>
	public class TLVParserBase
	{
		/// <summary>
		/// Current profile.
		/// </summary>
		public TagMode Mode { get; set; }

		/// <summary>
		/// Whenever the parser parses a tag, it is stored here...
		/// </summary>
		public Tag Tag { get; private set; }

		/// <summary>
		/// After reading a cycle this status is returned.
		/// </summary>
		public TLVParseEvent Event { get; private set; }

		/// <summary>
		/// The input buffer you provide. You can exchange the inout anytime, e.g. during the EnterContIn
		/// phase, the parser will read a GenericTag, you can specify an input buffer for the body of the
		/// CONT node right there... If you know that the content of the input buffer is shorter than the
		/// current scope, you can just put this content over the contents of this inbut buffer, e.g. for
		/// nested CONTEXT SPECIFIC data, e.g.
		/// </summary>
		public byte[] Input {
			get {
				return _data;
			}
			set {
				SetData(value);
			}
		}

		public byte[] Value => GetValue();

		/// <summary>
		/// Constructor.
		/// </summary>
		public TLVParserBase()
		{
			_stack = new Stack<Bucket>();
		}

		/// <summary>
		/// Reads res the tlv input.
		/// </summary>
		/// <returns></returns>
		public bool Read()
		{
			Event = TLVParseEvent.READ;

			// check if we're processing a container 
			while(0 < _stack.Count)
			{
				var bucket = _stack.Peek();
				if(bucket.Tag.IsConstructed)
				{
					if(bucket.Limit <= _p1)
					{
						this.Tag = bucket.Tag;
						_stack.Pop();
						Event = TLVParseEvent.LEAVE;
					}
					break;
				}
				else
				{
					// only constructed contain containers
					_p1 = bucket.Limit;
					_stack.Pop();
				}
			}
			
			// Consumes one byte per pass until an ENTER or VALUE event is set.
			while(_p1 < _data.Length && Event == TLVParseEvent.READ)
			{
				int emit = 0;

				var c = _data[_p1];
				switch(_state)
				{
				// state 0: beginning a new tag
				case State.Initial:
					// now beginning a new tag...
					_p0 = _p1;
					// still within the identifier octets?
					if(0x1F == (0x1F & c))
					{
						// yes
						_state = State.AdditionalTagBytes;
					}
					else
					{
						// no => tag is completely decoded
						this.Tag = Tag.Parse(Mode, _data, _p0, 1);
						// go to next state
						_state = State.LengthField0;
					}
					break;
				case State.AdditionalTagBytes:
					// In a multi-byte tag, a clear high bit marks the last identifier octet.
					if(0x80 != (0x80 & c))
					{
						// last tag byte is completely decoded
						this.Tag = Tag.Parse(Mode, _data, _p0, _p1 - _p0 + 1);
						// go to next state
						_state = State.LengthField0;
					}
					break;
				case State.LengthField0:
					// [1] always start with the smallest size first...
					if(0 == (0x80 & c))
					{
						_length = c;
						emit = 1;
					}
					else
					{
						// Long form: the low bits give the count of length octets that follow.
						_lengthBytes = (c & 0x3F);
						_length = 0;
						_state = State.LengthFieldN;
					}
					break;
				case State.LengthFieldN:
					// Guards the shift by 8 against int overflow.
					if(_length > (int.MaxValue >> 8))
						throw new BERException("length field invalid", null);
					_length = (_length << 8) | c;
					if(0 == --_lengthBytes)
					{
						emit = 1;
					}
					break;
				}

				if(1 == emit)
				{
					// in the constructed case we need to store the length _p1+1+_length so we know when the container has ended...
					if(_length < 0 || _length > int.MaxValue - (_p1 + 1))
						throw new BERException("length field invalid", null);
					// Offset is the first content byte and Limit is Offset plus length. A header
					// ending at 10 with length 5 gives 11 and 16.
					_stack.Push(new Bucket(this.Tag, _p1 + 1, _length));
					_state = State.Initial;
					// determine event type
					this.Event = this.Tag.IsConstructed ? TLVParseEvent.ENTER : TLVParseEvent.VALUE;
				}

				// still input data available
				++_p1;
			}

			// check if we're reached the end of input data
			if((Event == TLVParseEvent.READ) && (_p1 == _data.Length) && (0==_state) && 0 == _stack.Count)
				Event = TLVParseEvent.EOF;

			// is there a reason to return control?
			switch(Event)
			{
			case TLVParseEvent.READ:
			case TLVParseEvent.EOF:
				// False means the input is exhausted, either in the middle of an element or at
				// EOF. True means ENTER, VALUE or LEAVE.
				return false;
			default:
				return true;
			}
		}

		/// <summary>
		/// Sets a new data buffer.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		void SetData(byte[] value)
		{
			// Resets the position and state but keeps the stack, so a new buffer continues inside
			// the open containers.
			_state = State.Initial;
			_data = value;
			_p1 = 0;
		}

		/// <summary>
		/// Returns the TLV of the last parsed node.
		/// </summary>
		/// <returns></returns>
		private byte[] GetValue()
		{
			// Null when nothing is open. The copy is clamped to the data present, so truncated
			// input gives a shorter value.
			byte[] tlv = null;
			if(0<_stack.Count)
			{
				var bucket = _stack.Peek();
				var length = bucket.Limit - bucket.Offset;
				if(length < 0 || length > _data.Length - bucket.Offset)
				{
					if(bucket.Offset<_data.Length)
						length = _data.Length - bucket.Offset;
					else
						length = 0;
				}
				tlv = new byte[length];
				Array.Copy(_data, bucket.Offset, tlv, 0, length);
			}
			return tlv;
		}

		private struct Bucket {

			public Tag Tag { get; }

			public int Limit { get; }

			public int Offset { get; }

			public Bucket(Tag tag, int offset, int length)
			{
				Tag = tag;
				Offset = offset;
				Limit = offset + length;
			}
		}

		private enum State {
			// idle...
			Initial,
			// processing additional tag bytes
			AdditionalTagBytes,
			// first byte of length field
			LengthField0,
			// second or more bytes of length field
			LengthFieldN,
			// emit current node!
			Emit
		}

		private byte[] _data;
		private int _p0;
		private int _p1;
		private int _lengthBytes;
		private int _length;
		private State _state;
		private Stack<Bucket> _stack;
	}
}
