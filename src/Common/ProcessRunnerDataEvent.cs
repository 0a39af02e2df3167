using System;

namespace Common
{
    /// <summary>
    /// One line of output of a process run by <see cref="ProcessRunner"/>. A handler that sets
    /// Handled keeps the runner from showing the line itself.
    /// </summary>
    public class ProcessRunnerDataEvent : EventArgs
    {
        public string Data { get; }

        public bool Handled { get; set; }

        public ProcessRunnerDataEvent(string data)
        {
            Data = data;
        }
    }
}
