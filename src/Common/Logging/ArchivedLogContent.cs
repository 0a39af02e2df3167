using Newtonsoft.Json;

namespace Common.Logging
{
    /// <summary>
    /// This class describes the structured content stored within a log message.
    /// </summary>
    /// <remarks>
    /// Log content is transmitted using Media Type values.  An log content represents 
    /// structured message content that makes up a log message body.  
    /// </remarks>
    internal class ArchivedLogContent : ILogMessageContent
    {
        /// <summary>
        /// The Content-Type of the represented log content.
        /// </summary>
        /// <returns><see cref="ILogMessageContent.ContentType"/></returns>
        public string ContentType { get; set; }

        /// <summary>
        /// The content of the represented log content.
        /// </summary>
        /// <returns><see cref="ILogMessageContent.Content"/></returns>
        public object Content { get; set; }
    }
}
