/*
 * Parses one or more comma-separated declarations, each a variable name followed by a data type,
 * into a single DeclareStatement in source order. The loop repeats only while a comma can be read
 * after a type.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Procedures;
using SQL2DB.Language.Statements.Variables;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax;

class DeclareSyntax : ISQLSyntax
{
    public object Parse(ISQLParserContext reader)
    {
        IVariable v;
        var stmt = new DeclareStatement();

        do
        {
            var name = reader.ReadExpect<VariableOrParameter>();
            var dataType = DataTypeSyntax.Parse(reader);
            v = new Variable(name.Value, dataType);
            stmt.AddVariable(v);

        } while (reader.Read<Comma>());

        return stmt;
    }
}
