/*
 * Lets an element register itself in an ICatalog under a given int id.
 */
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language
{
    internal interface ISQLCatalogElement
    {
        public void AddToCatalog(ICatalog catalog, int id);
    }
}
