/*
 * WebDAV lock type, where write is 0 and therefore the default value.
 */
namespace Communication.Interfaces.DAV
{
    public enum DAVLockType
    {
        write = 0,
        transaction = 1,
    }
}
