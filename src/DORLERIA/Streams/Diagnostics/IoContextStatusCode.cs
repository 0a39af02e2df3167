/*
 * Lists the diagnostic states of an I/O context; Created is 0 and therefore the default.
 */
namespace DORLERIA.Streams.Diagnostics
{
    public enum IoContextStatusCode
    {
        Created = 0,
        Disposed = 1,
        Completed = 2,
    }
}
