/*
 * Format choices for log printing, where Default aliases unspecified (0), plus a filtered receiver
 * with a settable format.
 */
namespace Common.Logging
{
    public enum LogPrinterFormat
    {
        unspecified,
        Default = unspecified,
        minimal,
        extended
    }
    public interface ILogFollowerFormat : ILogFollowerFilter, ILogFollower
    {
        LogPrinterFormat Format { get; set; }
    }
}
