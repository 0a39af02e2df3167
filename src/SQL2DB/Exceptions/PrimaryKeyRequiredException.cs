/*
 * Status exception raised when a table definition has no primary key, naming the quoted table in
 * the message.
 */
using Common;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Exceptions
{
    class PrimaryKeyRequiredException : StatusException
    {
        public PrimaryKeyRequiredException(ITableDefinition table) : base(DB_STATUS.E_PRIMARY_KEY_MISSING,"E2265-18: missing PRIMARY KEY constraint on table " + table.Name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".")
        {
        }
    }
}
