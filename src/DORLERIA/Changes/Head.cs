/*
 * Holds the state of one head, which Snapshot reads from and writes to XML head elements.
 */
using System;

namespace DORLERIA.Changes
{
	public class Head
	{
		public byte[] SourceID;
		public byte[] Start;
		public byte[] Current;
		public bool IsTerminated;
		public DateTime LastUpdate;
	}
}
