/*
 * Parser state base types; ToString yields the concrete type name for traces.
 */
namespace SQL2DB.Language
{
    internal abstract class SQLParserState
    {
        public override string ToString() => GetType().Name;
    }

    internal abstract class SQLParserGeneralState: SQLParserState
    {

    }
}
