using SQL2DB.Parser;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Exceptions
{
    /// <summary>
    /// SQL text that does not follow the grammar; Location tells where.
    /// </summary>
    public class ParserSyntaxErrorException : ParserStatusException
    {
        public ParserSyntaxErrorException(SourceLocation location, string message)
            : base(DB_STATUS.E_SYNTAX_ERROR, message)
        {
            this.Location = location;
        }
    }
}
