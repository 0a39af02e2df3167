/*
 * Schema as a catalog object, listing the tables and procedures it contains.
 */
using System.Collections.Generic;

namespace SQL2DB.LogicalSchema
{
    public interface ISchema : ICatalogObject
    {      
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
