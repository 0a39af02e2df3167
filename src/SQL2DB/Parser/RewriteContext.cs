/*
 * Collects rewritten text in a string builder and tracks an indent level, which AppendLine applies
 * as leading spaces on the next line; ToString returns the text so far.
 */
using System.Text;
using SQL2DB.Language;

namespace SQL2DB.Parser
{
    internal class RewriteContext
        : IRewriteContext
    {
        public override string ToString()
        {
            return _sb.ToString();
        }

        public void AppendLine()
        {
            _sb.AppendLine();
            _sb.Append('\x20', _indent);
        }

        public void Append(string s)
        {
            _sb.Append(s);
        }

        public void Indent()
        {
            _indent++;
        }

        public void Unindent()
        {
            // Stops at zero, so extra Unindent calls leave the indent at none instead of going
            // negative.
            _indent = 0 < _indent ? _indent - 1 : 0;
        }

        private StringBuilder _sb = new StringBuilder();
        private int _indent = 0;
    }
}
