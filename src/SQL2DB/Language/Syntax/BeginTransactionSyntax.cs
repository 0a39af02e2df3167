/*
 * Maps BEGIN TRANSACTION to a new BeginTransactionStatement, reading no further tokens.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Statements.Transactions;
using SQL2DB.Parser;

namespace SQL2DB.Language.Syntax
{
    class BeginTransactionSyntax : ISQLSyntax
    {
        #region Public Methods

        public object Parse(ISQLParserContext pc)
        {
            return new BeginTransactionStatement();
        }
        #endregion
    }
}
