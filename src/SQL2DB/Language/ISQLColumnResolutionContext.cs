/*
 * Resolves an IColumn from an object-typed column name during resolution.
 */
using Common;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language
{
    internal interface ISQLColumnResolutionContext
    {
        public IColumn GetColumn(object columnname);        
	}
}
