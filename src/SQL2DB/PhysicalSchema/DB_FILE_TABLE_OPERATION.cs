/*
 * File table operations by declaration order: Insert is 0, Delete is 1 and Lookup is 2.
 */
namespace SQL2DB.PhysicalSchema
{
    public enum DB_FILE_TABLE_OPERATION : int
    {
        Insert,
        Delete,
        Lookup
    }
}
