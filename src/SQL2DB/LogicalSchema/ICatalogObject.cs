/*
 * Base identity for catalog objects: an int ID and a Name.
 */
namespace SQL2DB.LogicalSchema
{
    public interface ICatalogObject 
    {
        public int ID
        {
            get;
        }

        public string Name
        {
            get;
        }
    }
}
