/*
 * Device characteristic: data segment is 0, log segment is 1 and Temporary is 2.
 */
namespace SQL2DB.PhysicalSchema
{
    public enum BM_DEVICE_CHARACTERISTIC : int
    { 
        DATA_SEGMENT = 0,
        LOG_SEGMENT  = 1,
        Temporary    = 2
    }
}
