/*
 * Action codes passed to the block-device callbacks, running from BDCS_STATUS 0 to
 * BDCS_DEVICE_FLUSH 5.
 */
namespace SQL2DB.PhysicalSchema
{
    public enum BD_CALLBACK_ACTION : int
    {
        BDCS_STATUS = 0,
        BDCS_DEVICE_OPEN = 1,
        BDCS_DEVICE_CLOSE = 2,
        BDCS_DEVICE_READ = 3,
        BDCS_DEVICE_WRITE = 4,
        BDCS_DEVICE_FLUSH = 5,
    }
}
