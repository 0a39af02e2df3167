/*
 * Parses an INSERT statement: an optional INTO, the target name, an optional bracketed column
 * list, then either one VALUES row or a SELECT source. While the source is parsed, the statement
 * is pushed onto the reader's state stack with a StatementElement. It is popped in finally so the
 * stack stays balanced if parsing throws.
 */
using SQL2DB.Exceptions;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.DML;
using SQL2DB.Language.ParserStates;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax
{
    class InsertSyntax : ISQLSyntax
    {
        public object Parse(ISQLParserContext reader)
        {
            reader.Read(typeof(INTO));
            InsertStatement statement = new InsertStatement(reader.ParseQualifiedName());

            if (reader.Read<BracketOpen>())
            {
                statement.SetColumns(ColumnListSyntax.Parse(reader));
                reader.ReadExpect<BracketClose>();
            }

            try
            {
                reader.Push(new StatementElement(), statement);
                // Any token other than VALUES or SELECT at this point raises an unexpected-token
                // error.
                if (reader.Read(typeof(VALUES)))
                {
                    reader.ReadExpect<BracketOpen>();
                    ValueListSyntax syntax = new ValueListSyntax(false);
                    statement.Values = syntax.Parse(reader);
                    reader.ReadExpect<BracketClose>();
                }
                else if (reader.Read(typeof(SELECT)))
                {
                    statement.Source = SelectSyntax.Parse(reader, false, false);
                }
                else
                    throw new ParserUnexpectedTokenErrorException(reader);
            }
            finally
            {
                reader.Pop();
            }
            return statement;
        }
    }
}
