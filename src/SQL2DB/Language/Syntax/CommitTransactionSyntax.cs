/*
 * Consumes no tokens and returns a completion statement whose flag is true.
 */
using SQL2DB.Language.Statements.Transactions;

namespace SQL2DB.Language.Syntax;

class CommitTransactionSyntax : ISQLSyntax
{
    public object Parse(ISQLParserContext pc)
    {
        return new CompleteTransactionStatement(true);
    }
}
