/*
 * Answers a status request with the current process ID and the program name from MIManager,
 * flagged as provider; the argument is not read.
 */
using System;
using System.Diagnostics;
using Common.Stateful;
using MIF.Data;

namespace MIF.Abstract
{
	public abstract class MIProvider : MISourceBase
	{
		public MIStatus Status(MIStatus argument)
		{
			return CreateStatusResponse();
		}

		private MIStatus CreateStatusResponse()
		{
			return new MIStatus
			{
				Flags       = MIStatusFlags.Provider,
				ProcessID   = Process.GetCurrentProcess().Id,
				ProgramName = MIManager.Instance.ProgramName,
			};
		}
	}
}
