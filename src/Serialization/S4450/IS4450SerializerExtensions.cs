using System.IO;
using System.Text;

namespace Serialization.S4450
{
	public static class IS4450SerializerExtensions
	{

		/// <summary>
		/// A BinaryWriter whose Dispose never closes the stream, because _leaveopen is always true.
		/// </summary>
		private class InternalBinaryWriter : BinaryWriter
		{
			private bool _leaveopen;
			public InternalBinaryWriter(Stream s) : base(s, Encoding.UTF8, true)
			{
				_leaveopen = true;
			}
			protected override void Dispose(bool disposing)
			{
				if(disposing && false==_leaveopen) OutStream.Close();
			}
		}

		/// <summary>
		/// Deserializes the stream data.
		/// </summary>
		/// <remarks>The argument is not disposed by this operation. The caller needs to close the stream, since it is possible to nest serialized data.</remarks>
		/// <param name="stream"></param>
		/// <returns></returns>
		public static T DeserializeFromStream<T>(this IS4450Serializer s, Stream stream)
		{
			// leaveOpen keeps the caller's stream open after the reader is disposed, so serialized
			// data can be nested.
			using(var reader = new BinaryReader(stream, Encoding.UTF8, true))
			{
				return (T)s.DeserializeFromReader(reader);
			}
		}

		/// <summary>
		/// Deserializes the buffer.
		/// </summary>
		/// <param name="buffer"></param>
		/// <returns></returns>
		public static T DeserializeFromBuffer<T>(this IS4450Serializer s, byte[] buffer)
		{
			using(var stream = new MemoryStream(buffer))
			{
				using(var reader = new BinaryReader(stream, Encoding.UTF8, true))
				{
					return (T)s.DeserializeFromReader(reader);
				}
			}
		}

		/// <summary>
		/// Serializes the argument to the stream.
		/// </summary>
		/// <remarks>After this operation the stream is still open.</remarks>
		/// <param name="stream"></param>
		/// <param name="argument"></param>
		public static void SerializeToStream(this IS4450Serializer s, Stream stream, object argument)
		{
			// The stream stays open and positioned after the written data.
			using(var writer = new InternalBinaryWriter(stream))
			{
				s.SerializeToWriter(writer, argument);
			}
		}

		/// <summary>
		/// Serializes the argument to an array.
		/// </summary>
		/// <param name="argument"></param>
		/// <returns></returns>
		public static byte[] SerializeToArray(this IS4450Serializer s, object argument)
		{
			using(var stream = new MemoryStream())
			{
				using(var writer = new BinaryWriter(stream, Encoding.UTF8, true))
				{
					s.SerializeToWriter(writer, argument);
					// ToArray copies every byte written, whatever the current position.
					return stream.ToArray();
				}
			}
		}
	}
}
