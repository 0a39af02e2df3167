using System;
using SQL2DB.Parser;
using SQL2DB.Tokens;

namespace SQL2DB.Exceptions
{
    internal partial class ParserExpectedTokenErrorException
    {
        /// <summary>
        /// A token made in code has no text, so its kind names it in the message.
        /// </summary>
        public ParserExpectedTokenErrorException(SourceLocation sloc, Token expected, Token found)
            : base(sloc, "E2150-03: SQL: expected " + (expected?.Value ?? expected?.GetType().Name) + ", found " + found?.Value + ".")
        {
        }

        public ParserExpectedTokenErrorException(SourceLocation sloc, Type expected, Token found)
            : base(sloc, "E2150-03: SQL: expected " + expected?.Name + ", found " + found?.Value + ".")
        {
        }
    }
}
