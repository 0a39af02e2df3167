/*
 * Session kinds, with unspecified at 0 as the default value.
 */
namespace Communication.Interfaces
{
    public enum SessionType
    {
        unspecified = 0,
        user = 1,
        pairing = 2,
        shared = 3,
    }
}
