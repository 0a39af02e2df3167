/*
 * Exposes an integer status value for exceptions that carry an HTTP status.
 */
namespace Communication.Interfaces
{
    public interface IHttpExceptionStatus
    {
        int Status { get; }
    }
}
