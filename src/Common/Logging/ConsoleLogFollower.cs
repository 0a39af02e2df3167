using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using static System.Console;

namespace Common.Logging
{
    /// <summary>
    /// An instance of <see cref="LogFollower"/> that prints to the Console stream.
    /// </summary>
    public class ConsoleLogFollower : LogFollower
    {
        /// <summary>
        /// Constructs writer.
        /// </summary>
        public ConsoleLogFollower() => Writer = new ConsoleWriter(false);

        /// <summary>
        /// Indicates whether the time of the message, the current thread and whether 
        /// it is a worker are included in output messages from the follower.
        /// </summary>
        public virtual bool IncludeTimestamp { get; set; }

        /// <summary>
        /// The object used to control synchronized console access to the ConsoleFollower
        /// </summary>
        protected object SyncRoot => Writer.SyncRoot;

        /// <summary>
        /// The console writer object used to manage output on the console.
        /// </summary>
        protected ConsoleWriter Writer { get; }

        #region Overrides of LogFollower

        public override void Submit(ILogMessage log, LogMessageSubmitOptions options)
        {
            // Any exception, including one from IsIncluded, is swallowed, so logging never throws
            // into the caller.
            try
            {
                if (!IsIncluded(log, options)) return;
                // SyncRoot is held for the whole message so colour, header and body are written as
                // one unit.
                lock (SyncRoot)
                {
                    var isExtended = options.GetEffective(Format) == LogPrinterFormat.extended;
                    var isBody = log.Body != null && log.Body.Length > 0;
                    if (isExtended & isBody)
                    {
                        // Separator lines frame only extended messages that have a body.
                        Writer.WriteLine(new String('_', Writer.BufferWidth));
                    }

                    // Set the color of the console based on the severity level.
                    SetSeverityColor(log.Severity);

                    // Conditionally print the time stamp of the log.
                    if (IncludeTimestamp)
                    {
                        // Seconds since StartTime, three decimals, padded to width 10. For
                        // example, 1.25 s prints "T+    1.250s".
                        Writer.Write(String.Format("T+{0,10:0.000s}", (log.EventTime - UniqueTimeSource.StartTime).TotalSeconds));
                        // The thread that is writing, not the message's ThreadIdentifier, as six
                        // hex digits. For example, 26 prints "00001A".
                        Writer.Write(String.Format(":{0:X6}", Thread.CurrentThread.ManagedThreadId));
                        // W marks a worker context; otherwise a space keeps the columns aligned.
                        Writer.Write(":" + (WaitableContext.IsWorker ? "W" : " "));
                        Writer.Write(": ");
                    }

                    // Print the header to console.
                    Writer.WriteLine(log.Header);

                    // Clear the console color.
                    Writer.ClearColor();

                    // The colour was already cleared, so only the header line is coloured.
                    if (isExtended & isBody)
                    {

                        var first = true;
                        foreach (var ent in log.Body)
                        {
                            var content = ent.Content;
                            // A blank line separates body entries, with none before the first.
                            // Content that is neither string nor byte[] is skipped silently.
                            if (first) first = false;
                            else Writer.WriteLine();
                            if (content is string str) Writer.WriteMultiLine(str);
                            else if (content is byte[] bytes) Writer.WriteMultiLine(HexDump.Convert(bytes));
                        }
                        Writer.WriteLine();
                        Writer.WriteLine(new String('_', Writer.BufferWidth));
                    }
                }
            }
            catch (Exception)
            {
                // Failure to write to console has dire consequences.
            }
        }

        #endregion

        private void SetSeverityColor(LogSeverity severity)
        {
            // Clears first, so each message starts from the default colour before the severity
            // colour is applied.
            Writer.ClearColor();
            Writer.SetColor(ConsoleColorConverter.LogSeverityToConsoleColor(severity));
        }
    }
}
