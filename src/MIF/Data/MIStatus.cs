/*
 * The status message a provider returns, holding program name and version, flags, process ID and
 * start time.
 */
using System;
using MIF.Abstract;


namespace MIF.Data
{
	public class MIStatus : MIPDU
	{
		public string ProgramName;
		public MIStatusFlags Flags;
		public int ProcessID;
		public DateTime StartTime;
		public string ProgramVersion;
		public string ProgramPackage;
	}
}
