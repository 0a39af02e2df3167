/*
 * Session support modes valued 0, 1, 2 and 4; the @ only escapes the name required.
 */
namespace Communication.Interfaces
{
    public enum WebSessionSupport
    {
        none = 0,
        @required = 1,
        fallback = 2,
        disabled = 4,
    }
}
