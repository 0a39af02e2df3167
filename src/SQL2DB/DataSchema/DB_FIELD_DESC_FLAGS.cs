/*
 * Field flags as powers of two; optional plus identity combine to 5.
 */
namespace SQL2DB.DataSchema
{
    public enum DB_FIELD_DESC_FLAGS
    {
        DbFieldOptional = 1,
        DbFieldDescending = 2,
        DbFieldIdentity = 4,
        DbFieldLengthRestriction = 64,
    };
}
