/*
 * Runs a child process with standard input redirected so that text commands can be written to it.
 * Stop sends "exit", then polls for exit and falls back to the base runner's Terminate.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

using Common;
using Common.Stateful;

namespace DRATAVEL.Setup
{
	internal class CUBE4992DryRunner : ProcessRunner
	{
    private void Trace(string message)
    {
      Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
    }


    protected override void SetupProcessInfo(ProcessStartInfo info)
    {
      base.SetupProcessInfo(info);
      info.RedirectStandardInput = true;
    }


    public void SendCommand(string text)
    {
      Process.StandardInput.WriteLine(text);
      Process.StandardInput.Flush();
    }


    public async Task Stop()
    {
      var retry = 0;
      Trace("M4993-16: sending stop signal to CUBE host ...");
      SendCommand("exit");
      // Wait for normal exit
      while (!Process.HasExited)
      {
        await Task.Delay(500);
        // The check fails on the fourth loop, so Terminate runs after four 500 ms waits, about two
        // seconds.
        if (++retry > 3)
        {
          Trace("M4993-16: CUBE host did not exit, kill ...");
          Terminate();
          break;
        }
      }
    }

	}
}
