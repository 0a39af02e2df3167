/*
 * A lock request, given by a LOCK_TYPE and a LOCK_MODE plus the schema and table ids it names.
 */
using SQL2DB.PhysicalSchema;

namespace SQL2DB.LogicalSchema
{
    public interface ILockRequest
    {
        public LOCK_TYPE LockType
        {
            get;
        }

        public LOCK_MODE LockMode
        {
            get;
        }

        public int SchemaID
        {
            get;
        }
        
        public int TableID
        {
            get;
        }
    }
}
