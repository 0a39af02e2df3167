/*
 * Sort direction: Ascending is 0 and Descending is 1.
 */
namespace SQL2DB.LogicalSchema
{
    public enum SortOrder
    {
        Ascending = 0,
        Descending = 1
    }
}
