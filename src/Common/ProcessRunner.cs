using System;
using System.Diagnostics;

using Common.Exceptions;

namespace Common
{
    /// <summary>
    /// Runs a program with its standard output and error redirected. Each line goes to OnOutput;
    /// a line no handler marks as handled is logged when ShowOutput is set. Subclasses change the
    /// start information or the IO hooks.
    /// </summary>
    public class ProcessRunner
    {
        public Process Process { get; private set; }

        public string FileName { get; set; }

        public string Arguments { get; set; }

        public string WorkingDirectory { get; set; }

        public bool ShowOutput { get; set; }

        public event ProcessRunnerDataHandler OnOutput;

        public event EventHandler OnExited;

        public ProcessRunner()
        {
        }

        /// <summary>
        /// Starts the process and returns at once; Wait or OnExited tell of its end.
        /// </summary>
        public void Start()
        {
            var info = new ProcessStartInfo(FileName, Arguments ?? string.Empty);
            SetupProcessInfo(info);
            Process = new Process { StartInfo = info, EnableRaisingEvents = true };
            Process.Exited += (sender, e) => OnExited?.Invoke(this, e);
            SetupIO();
            try
            {
                Process.Start();
            }
            catch (Exception ex)
            {
                throw new ProcessRunnerException("E5310-01: process " + FileName.Quote() + " failed to start.", ex);
            }
            StartIO();
        }

        /// <summary>
        /// Waits for the process and for the end of its output, and returns the exit code.
        /// </summary>
        public int Wait()
        {
            Process.WaitForExit();
            return Process.ExitCode;
        }

        public void Terminate()
        {
            Process.Kill();
        }

        protected virtual void SetupProcessInfo(ProcessStartInfo info)
        {
            info.WorkingDirectory = WorkingDirectory ?? string.Empty;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
        }

        protected virtual void SetupIO()
        {
            Process.OutputDataReceived += (sender, e) => ProcessOutput(e.Data);
            Process.ErrorDataReceived += (sender, e) => ProcessOutput(e.Data);
        }

        protected virtual void StartIO()
        {
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        private void ProcessOutput(string data)
        {
            // A null line marks the end of the stream.
            if (data == null)
                return;
            var e = new ProcessRunnerDataEvent(data);
            OnOutput?.Invoke(this, e);
            if (!e.Handled && ShowOutput)
                Log.Information("M5310-03: > {0}", data);
        }
    }
}
