/*
 * Extension helpers over ISQLParserContext for reading an optional schema object number, matching
 * or reading a token type given as a generic argument, and reading mandatory tokens, where a
 * missing token becomes a parser exception at the current location.
 */
using Common;
using SQL2DB.Exceptions;
using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.Op;
using SQL2DB.Tokens;

namespace SQL2DB.Language
{
    internal static class ISQLParserContextExtensions
    {
        public static int ParseSchemaObjectNumber(this ISQLParserContext pc)
        {
            // -1 means no number was present, and in that case nothing is consumed; input "7"
            // returns 7 and advances past the number.
            int index = -1;
            if (pc.Match(typeof(Number)))
            {
                // int.Parse throws when the number token does not fit in an int.
                index = int.Parse(pc.Current.Value);
                pc.Read();
            }
            return index;
        }

        public static bool Read<T>(this ISQLParserContext pc) => pc.Read(typeof(T));
        public static bool Match<T>(this ISQLParserContext pc) => pc.Match(typeof(T));

        public static Token ReadExpect<T>(this ISQLParserContext pc)
        {
            // The token is captured before Read advances, so on success the caller gets the token
            // that was just consumed.
            Token rs = pc.Current;
            // On failure the exception reports the expected type together with the token actually
            // found.
            if (!pc.Read(typeof(T))) throw new ParserExpectedTokenErrorException(pc.Location, typeof(T), pc.Current);
            return rs;
        }

        /// <summary> 
        ///  <para>Read a mandatory '(' or throw an exception.</para> 
        /// </summary>
        /// <param name="reader"></param>
        /// <exception cref="ParserSyntaxErrorException"></exception>
        public static void ReadBracketOpen(this ISQLParserContext reader)
        {
            if (!reader.Read(typeof(BracketOpen)))
                throw new ParserSyntaxErrorException(reader.Location, "E4405-08: expected '('.");
        }

        /// <summary> 
        ///  <para>Read a mandatory ')' or throw an exception.</para> 
        /// </summary>
        /// <param name="reader"></param>
        /// <exception cref="ParserSyntaxErrorException"></exception>
        public static void ReadBracketClose(this ISQLParserContext reader)
        {
            if (!reader.Read(typeof(BracketClose)))
                throw new ParserSyntaxErrorException(reader.Location, "E4405-09: expected ')'.");
        }
    }
}
