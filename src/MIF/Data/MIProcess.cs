/*
 * Describes a process: its identifier, user and domain, GC memory, hidden command line, entry
 * assembly and implementation.
 */
using Common;
using MIF.Data.Attributes;


namespace MIF.Data
{
	public class MIProcess
	{
		public int ProcessIdentifier;

		public string UserName;

		public string DomainName;

		public long GCMemory;

		[MIColumnHidden]
		public string CommandLine;

		public string EntryAssembly;
		public string Implementation;
	}
}
