/*
 * Table flags, each a single bit, so identity with image data gives 6.
 */
namespace SQL2DB.DataSchema
{
    public enum DB_TABLE_FLAGS
    {
        None = 0,
        TableHasIdentity = 2,
        TableHasImageData = 4,
        TableForAlter = 256
    }
}
