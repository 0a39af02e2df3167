/*
 * Pairs a parser state with the optional element built under it; SQLParserCore pushes these, and
 * only the constructor sets them.
 */
namespace SQL2DB.Language
{
    internal class SQLParserStackEntry
    {
        public SQLParserState State { get; private set; }

        public object? Element { get; private set; }

        public SQLParserStackEntry(SQLParserState state, object? element = null)
        {
            this.State = state;
            this.Element = element;
        }

        public override string ToString()
        {
            // Used in the stack trace messages; null state or element prints as an empty part.
            return this.GetType().Name + "(" + State?.ToString() + ", " + Element?.ToString() + ")";
        }

    }
}
