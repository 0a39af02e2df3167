/*
 * Parses IF condition statement with an optional ELSE statement. The IF keyword is consumed if it
 * is still present, and each branch is a single statement from the reader's ParseStatement.
 * ElseBranch stays unset when no ELSE follows.
 */
using SQL2DB.Language.Statements.Flow;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax
{
    class IfSyntax : ISQLSyntax
    {
        public object Parse(ISQLParserContext reader)
        {
            reader.Read(typeof(IF));
            IfStatement ifStatement = new IfStatement();
            ifStatement.Condition = reader.ParseCondition();
            ifStatement.IfBranch = reader.ParseStatement();

            if (reader.Current is ELSE)
            {
                reader.Read();
                ifStatement.ElseBranch = reader.ParseStatement();
            }

            return ifStatement;
        }
    }
}
