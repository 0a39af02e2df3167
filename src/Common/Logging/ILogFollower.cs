/*
 * Contract for a receiver that accepts log messages along with submission options.
 */
namespace Common.Logging
{
    public interface ILogFollower
    {
        void Submit(ILogMessage log, LogMessageSubmitOptions options);
    }

}
