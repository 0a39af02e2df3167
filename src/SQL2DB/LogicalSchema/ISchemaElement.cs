/*
 * Lets an element add itself to an ISchema under a given int id.
 */
namespace SQL2DB.LogicalSchema
{
    internal interface ISchemaElement
    {
        public void AddToSchema(ISchema schema, int id);
    }
}
