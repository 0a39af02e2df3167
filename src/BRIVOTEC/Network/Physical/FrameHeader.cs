using System;
using System.Collections.Generic;

namespace BRIVOTEC.Network.Physical
{
	/// <summary>
	/// This class has a big project which is to describe an unstructured stream of bytes/data.
	/// StreamReader and StreamWriter are what's used to add metadata (such as begin/end framing, versioning etc) to the sockets
	/// transactions, and also to ensure such metadata reaches its targeted recipient of packet (rather than splitting it from its
	/// matching data).
	/// </summary>
	internal class FrameHeader
	{
		public readonly List<object> ControlElements = new ();
		public FrameFlags Flags;
		public ushort RCN;
		public ushort SCN;

		/// <summary>
		/// Header and payload travel together so metadata stays with its matching data.
		/// </summary>
		public byte[] BufferToRelease;
		public byte[] Data;
		public int DataLength;
		public int DataOffset;
		/// <summary>
		/// Sequence numbers are shown as four hex digits and length right-aligned to four places.
		/// </summary>
		public override string ToString() => string.Format("F({0:X4}, {1:X4}, {2,4}, {3,-4})", SCN, RCN, DataLength, Flags.ToText());

		public FrameHeader WithControl(object element)
		{
			// Null control elements are skipped, so calls can be chained without checks.
			if (element != null) {
				ControlElements.Add(element);
			}

			return this;
		}
	}
}
