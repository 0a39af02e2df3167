/*
 * Record set shape flags: none, a single record, or a collection.
 */
namespace MIF.Data.RecordSets
{
    public enum MIRecordSetFlags
    {
        None = 0,
        SingleRecord = 1,
        Collection = 2
    }
}
