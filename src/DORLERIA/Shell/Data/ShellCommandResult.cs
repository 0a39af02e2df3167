/*
 * Holds a shell command's outcome: its output text, any error, and whether the session ended.
 */
using System;

using Common;
using Common.Stateful;

namespace DORLERIA.Shell.Data
{
    public class ShellCommandResult
    {
        #region Properties

        public string?   Content;
        public Exception? Error;
        public bool      SessionTerminated;

        #endregion
    }
}
