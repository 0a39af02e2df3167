/*
 * Base for one item of a log message body: a content type string set once, plus a payload that
 * subclasses supply.
 */
using System;

namespace Common.Logging
{
    public abstract class LogMessageContent : ILogMessageContent
    {
        public string ContentType { get; private set; }
        public abstract Object Content { get; }

        protected LogMessageContent(string contenttype)
        {
            this.ContentType = contenttype;
        }
    }
}
