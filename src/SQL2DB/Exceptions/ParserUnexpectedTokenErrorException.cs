/*
 * Syntax error raised when the parser meets a token it did not expect, reporting the token's value
 * and source location.
 */
using SQL2DB.Parser;
using SQL2DB.Tokens;
namespace SQL2DB.Exceptions
{
    class ParserUnexpectedTokenErrorException : ParserSyntaxErrorException
    {
        public ParserUnexpectedTokenErrorException(SourceLocation sloc, Token unexpected) : base(sloc, "E2150-01: SQL: unexpected token " + GetTokenValue(unexpected) + ".")
        {
        }

        /// <summary>
        /// Convenience overload that takes the location and current token from the parser context.
        /// </summary>
        public ParserUnexpectedTokenErrorException(Language.ISQLParserContext reader) : this(reader.Location, reader.Current)
        {
        }

        /// <summary>
        /// Uses the token's raw Value text in the message.
        /// </summary>
        private static string GetTokenValue(Token token)
        {
            return token.Value;
        }
    }
}
