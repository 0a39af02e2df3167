/*
 * Statement identified by an int ID.
 */
using Common;

namespace SQL2DB.LogicalSchema
{
    public interface IStatement
    {
        public int ID
        {
            get;
        }
    }
}
