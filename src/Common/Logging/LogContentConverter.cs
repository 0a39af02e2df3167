/*
 * Maps one log-step argument to message content by its runtime type. It checks for a string, byte
 * array, StringBuilder, ready-made content or exception, in that order, and falls back to
 * bracketed ToString text.
 */
using System;
using System.Text;

namespace Common.Logging
{
    /// <summary>
    /// Converter to transform arguments of a log step into log content.
    ///
    /// Content conversion rules:
    ///     - "string" argument => LogMessageTextContent
    ///     - "byte[]" argument => LogMessageBinaryContent
    ///     - "exception" argument => LogMessageTextContent
    ///     - "other object" argument => LogMessageTextContent with ToString-representation of argument
    /// </summary>
    public class LogContentConverter
    {
        public ILogMessageContent ConvertToLogContent(object argument)
        {
            if (argument is string text)
            {
                return new LogMessageTextContent(text, "text/plain");
            }

            if (argument is byte[] binary)
            {
                return new LogMessageBinaryContent(binary, "application/octet-stream");
            }

            if (argument is StringBuilder builder)
            {
                return new LogMessageTextContent(builder.ToString(), "text/plain");
            }

            // Content built by the caller is passed through unchanged rather than wrapped.
            if (argument is ILogMessageContent content)
            {
                return content;
            }

            if (argument is Exception exception)
            {
                return ConvertException(exception);
            }

            // Null also lands here and becomes "[]", because string concatenation treats null as
            // empty.
            return new LogMessageTextContent("[" + argument + "]", "text/plain");
        }

        /// <summary>
        /// Produces the exception's summary string and a blank line, then the outermost exception's
        /// full ToString text.
        /// </summary>
        private ILogMessageContent ConvertException(Exception error)
        {
            var first = true;
            var sb = new StringBuilder();

            sb.AppendLine(error.ToSummaryString());
            sb.AppendLine();

            while(error != null)
            {
                if (!first)
                {
                    sb.AppendLine(new string('_', 60));
                }

                if (first)
                {
                    sb.AppendLine(error.ToString());
                }

                first = false;
                error = error.InnerException;
            }

            return new LogMessageTextContent(sb.ToString(), "text/plain");
        }
    }
}
