/*
 * Resolves an ISchema from its string name during resolution.
 */
using Common;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language
{
    internal interface ISQLSchemaResolutionContext
    {
        public ISchema GetSchema(string schemaname);        
	}
}
