/*
 * Column flags; None is 0 and Hidden is the only set bit.
 */
namespace MIF.Data.RecordSets
{
    public enum MIColumnFlags
    {
        None = 0,
        Hidden = 1
    }
}
