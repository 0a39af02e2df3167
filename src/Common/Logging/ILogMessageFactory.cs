/*
 * Hands out a new message template through one parameterless creation call.
 */
namespace Common.Logging
{
    public interface ILogMessageFactory
    {
        ILogMessageTemplate CreateMessage();
    }
}
