/*
 * Asynchronous handler that also reports an integer duration limit.
 */
namespace Communication.Interfaces
{
    public interface IHttpAsyncHandlerTimeout : IHttpAsyncHandler
    {
        int DurationLimit { get; }
    }
}
