/*
 * Looks up an ITableAlias from an object holding either an alias or a table name.
 */
using Common;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language
{
    internal interface ISQLAliasResolutionContext
    {
        public ITableAlias GetAlias(object aliasortablename);        
	}
}
