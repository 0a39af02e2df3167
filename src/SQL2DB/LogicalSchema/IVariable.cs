/*
 * Variable with a name, an IDataType and a StackIndex.
 */
using Common;

namespace SQL2DB.LogicalSchema
{
    public interface IVariable
    {
        public string Name
        {
            get;
        }

        public IDataType DataType
        {
            get;
        }

        public int StackIndex
        {
            get;
        }
    }
}
