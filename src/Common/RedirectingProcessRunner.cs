/*
 * Runs a process with standard input redirected on top of the base setup, replaces the base IO
 * handling with empty overrides, and exposes the raw standard input and output streams to the
 * caller.
 */
namespace Common;

using System.Diagnostics;
using System.IO;

public class RedirectingProcessRunner : ProcessRunner
{
    public Stream Input { get => Process.StandardInput.BaseStream; }

    public Stream Output { get => Process.StandardOutput.BaseStream; }

    public RedirectingProcessRunner() : base() { }

    protected override void SetupProcessInfo(ProcessStartInfo info)
    {
        base.SetupProcessInfo(info);
        info.RedirectStandardInput = true;
    }

    protected override void SetupIO() { }

    protected override void StartIO() { }
}
