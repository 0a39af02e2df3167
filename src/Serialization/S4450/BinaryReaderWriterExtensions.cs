using System;
using System.IO;

namespace Serialization.S4450
{
	/// <summary>
	/// Provides variable length encoding for numeric sized and block sized data according to established standards.
	/// </summary>
    public static class BinaryReaderWriterExtensions
	{
		/// <summary>
		/// Reads an integer variable length coded.
		/// <seealso cref="Common.IntegerEncoding"/>
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		public static int ReadVarInt32(this BinaryReader reader)
		{
			// Pulls bytes with ReadByte, so hitting the end of the stream throws
			// EndOfStreamException.
			return (int) Common.IntegerEncoding.Decode(reader.ReadByte);
		}

		/// <summary>
		/// Reads a long variable length coded.
		/// <seealso cref="Common.IntegerEncoding"/>
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		public static long ReadVarInt64(this BinaryReader reader)
		{
			return Common.IntegerEncoding.Decode(reader.ReadByte);
		}

		/// <summary>
		/// Reads a variable length coded buffer (prefixed length coded). 
		/// </summary>
		/// <remarks>The length of the returned buffer is zero or greater.</remarks>
		/// <param name="reader"></param>
		/// <returns></returns>
		public static byte[] ReadVarBuffer(this BinaryReader reader)
		{
			// A negative length throws. At the end of the stream, ReadBytes returns fewer bytes
			// than requested instead of throwing.
			return reader.ReadBytes(reader.ReadVarInt32());
		}

		/// <summary>
		/// Reads a DateTime as fixed width (sizeof(long)) integral number of ticks.
		/// <seealso cref="DateTime.Ticks"/>
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		public static DateTime ReadDateTime(this BinaryReader reader)
		{
			// Only ticks are stored, so Kind is lost. Every value comes back marked Utc without
			// any conversion.
			return new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
		}

		/// <summary>
		/// Writes a integer variable length coded.
		/// <seealso cref="Common.IntegerEncoding"/>
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="argument"></param>
		public static void WriteVarInt32(this BinaryWriter writer, int argument)
		{
			// Scratch space for the encoding. Encode returns the number of bytes it used.
			byte[] buffer = new byte[16];
			writer.Write(buffer, 0, Common.IntegerEncoding.Encode(argument, buffer));
		}

		/// <summary>
		/// Writes a long variable length coded.
		/// <seealso cref="Common.IntegerEncoding"/>
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="argument"></param>
		public static void WriteVarInt64(this BinaryWriter writer, long argument)
		{
			byte[] buffer = new byte[16];
			writer.Write(buffer, 0, Common.IntegerEncoding.Encode(argument, buffer));
		}

		/// <summary>
		/// Writes a variable length coded buffer (prefixed length coded). 
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="buffer"></param>
		public static void WriteVarBuffer(this BinaryWriter writer, byte[] buffer)
		{
			// Writes the length prefix, then the raw bytes, with no terminator.
			writer.WriteVarInt32(buffer.Length);
			writer.Write(buffer);
		}

		/// <summary>
		/// Writes a DateTime as fixed width (sizeof(long)) integral number of ticks.
		/// <seealso cref="DateTime.Ticks"/>
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="argument"></param>
		public static void WriteDateTime(this BinaryWriter writer, DateTime argument)
		{
			writer.Write(argument.Ticks);
		}
	}
}
