/*
 * Named value that exposes only a read-only Name.
 */
namespace SQL2DB.LogicalSchema
{
    public interface INamedValue
    {
        public string Name
        {
            get;
        }
    }
}
