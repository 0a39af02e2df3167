/*
 * Resolves an IProcedure by its string name.
 */
using Common;

using SQL2DB.LogicalSchema;

namespace SQL2DB.Language
{
    internal interface ISQLProcedureResolutionContext
    {
        public IProcedure GetProcedure(string procname);
    }
}
