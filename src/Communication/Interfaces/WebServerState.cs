/*
 * Server availability, where Unavailable is 0 and thus the default value.
 */
namespace Communication.Interfaces
{
    public enum WebServerState
    {
        Unavailable = 0,
        Active = 1,
    }
}
