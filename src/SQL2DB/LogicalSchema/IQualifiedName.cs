/*
 * Two-part name made of a schema name and a table name.
 */
namespace SQL2DB.LogicalSchema
{
    public interface IQualifiedName
    {
        public string SchemaName
        {
            get;
        }

        public string TableName
        {
            get;
        }
    }
}
