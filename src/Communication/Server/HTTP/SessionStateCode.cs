/*
 * Session state codes where None, valued 0, is the default.
 */
namespace Communication.Server.HTTP
{
    public enum SessionStateCode
    {
        None = 0,
        Pairing = 20,
        Authenticated = 100,
    }
}
