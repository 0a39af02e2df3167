/*
 * Top-level catalog view: the default schema, all schemas, and catalog-wide lists of tables and
 * procedures, alongside the per-schema lists on ISchema.
 */
using System.Collections.Generic;

namespace SQL2DB.LogicalSchema
{
    public interface ICatalog 
    {
        public ISchema DefaultSchema
        {
            get;
        }

        public IEnumerable<ISchema> Schemas
        {
            get;
        }
        
        public IEnumerable<ITableDefinition> Tables
        {
            get;
        }

        public IEnumerable<IProcedure> Procedures
        {
            get;
        }
    }
}
