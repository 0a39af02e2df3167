/*
 * Writes each included log message to the standard error stream. The header is always written, and
 * in the extended format each body part follows on its own line. Everything is built in one buffer
 * and written with a single call.
 */
using System.Text;

using static System.Console;

namespace Common.Logging
{
    /// <summary>
    /// An instance of <see cref="LogFollower"/> that prints to the Console Error stream.
    /// </summary>
    public class ConsoleErrorFollower : LogFollower
    {
        #region Overrides of LogFollower

        public override void Submit(ILogMessage log, LogMessageSubmitOptions options)
        {
            if (!IsIncluded(log, options)) return;
            var isExtended = options.GetEffective(Format) == LogPrinterFormat.extended;
            var render = new StringBuilder();
            render.AppendLine(log.Header);
            if (isExtended && log.Body != null)
            {
                foreach (var part in log.Body)
                {
                    var content = part.Content;
                    // Strings print as they are and byte arrays as a hex dump. Any other content
                    // prints as its text inside brackets, and a null Content prints empty
                    // brackets.
                    if (content is string str) render.AppendLine(str);
                    else if (content is byte[] bytes) render.AppendLine(HexDump.Convert(bytes));
                    else render.AppendLine("unknowcontent [" + content + "].");
                }
            }
            Error.Write(render.ToString());
        }

        #endregion
    }
}
