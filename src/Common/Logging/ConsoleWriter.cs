using System;
using System.IO;

namespace Common.Logging
{
    /// <summary>
    /// Writes text and colours to the console output, or to the error stream. All writers share
    /// one SyncRoot, so a caller holding it writes a message as one unit.
    /// </summary>
    public class ConsoleWriter
    {
        private static readonly object _syncroot = new object();
        private readonly bool _iserror;

        /// <summary>
        /// With iserror the writer writes to Console.Error, otherwise to Console.Out.
        /// </summary>
        public ConsoleWriter(bool iserror)
        {
            _iserror = iserror;
        }

        public object SyncRoot => _syncroot;

        /// <summary>
        /// Width of the console buffer in characters, used for separator lines.
        /// </summary>
        public int BufferWidth => Console.BufferWidth;

        /// <summary>
        /// Read on each write, so a stream set with Console.SetOut or SetError is used.
        /// </summary>
        protected TextWriter Output => _iserror ? Console.Error : Console.Out;

        public void Write(string text)
        {
            Output.Write(text);
        }

        public void WriteLine()
        {
            Output.WriteLine();
        }

        public void WriteLine(string text)
        {
            Output.WriteLine(text);
        }

        /// <summary>
        /// Writes each line of the text as a line of its own, whatever line endings it has.
        /// </summary>
        public void WriteMultiLine(string text)
        {
            foreach (var line in text.Split('\n'))
            {
                Output.WriteLine(line.TrimEnd('\r'));
            }
        }

        public void SetColor(ConsoleColor color)
        {
            Console.ForegroundColor = color;
        }

        public void ClearColor()
        {
            Console.ResetColor();
        }
    }
}
