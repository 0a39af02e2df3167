/*
 * Reads a comma-separated list of column identifiers up to the closing bracket, which is left for
 * the caller to consume. At least one name is required, and an empty list or a trailing comma
 * throws because an identifier is expected after every comma.
 */
using SQL2DB.Exceptions;
using SQL2DB.Language.Queries;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax;

class ColumnListSyntax
{
    static public ColumnNameList Parse(ISQLParserContext reader)
    {
        var list = new ColumnNameList();

        while (true)
        {
            if (reader.Match(typeof(Identifier)))
            {
                list.Add(new ColumnName(reader.Current.Value));
            }
            else
            {
                throw new ParserUnexpectedTokenErrorException(reader);
            }
            reader.Read();
            if (reader.Match(typeof(BracketClose))) break;
            if (!reader.Read(typeof(Comma)))
            {
                throw new ParserExpectedTokenErrorException(reader, new BracketClose());
            }
        }

        return list;
    }
}
