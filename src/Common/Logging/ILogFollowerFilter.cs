/*
 * A log receiver that also exposes a settable minimum severity threshold.
 */
namespace Common.Logging
{
    public interface ILogFollowerFilter : ILogFollower
    {
        LogSeverity MinimumSeverity { get; set; }
    }
}
