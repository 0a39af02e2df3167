/*
 * Catalog object that also reports the ISchema it belongs to.
 */
namespace SQL2DB.LogicalSchema
{
    public interface ICatalogSchemaObject : ICatalogObject
    {
        public ISchema Schema
        {
            get;
        }
    }
}
