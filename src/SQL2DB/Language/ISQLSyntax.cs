/*
 * Parses one syntax element from an ISQLParserContext and returns it as an object.
 */
using Common;

using SQL2DB.Tokens;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language 
{
    internal interface ISQLSyntax
    {
        public object Parse(ISQLParserContext pc);
    }
}
