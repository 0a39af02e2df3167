/*
 * DATA is the NUL character, value 0, so LOG is 1 and TEMP is 2.
 */
namespace SQL2DB.BlockDevices
{
    public enum DeviceKind
    {
        DATA = '\0',
        LOG,
        TEMP
    }
}
