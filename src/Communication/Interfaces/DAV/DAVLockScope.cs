/*
 * WebDAV lock scope: exclusive is 0, the enum default, and shared is 1.
 */
namespace Communication.Interfaces.DAV
{
    public enum DAVLockScope
    {
        exclusive = 0,
        shared = 1,
    }
}
