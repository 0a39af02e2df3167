/*
 * Disposable console over a network adapter, run interactively, from one command line, or from
 * pre-split arguments.
 */
using System;
using BRIVOTEC.Network;


namespace BRIVOTEC.Utilities.Abstract
{
	public interface IAdapterConsole : IDisposable
	{
		INetworkAdapter Adapter { get; }

		void RunInteractive();
		bool RunCommandLine(string commandline);
		bool RunCommand(string[] arguments);
	}
}
