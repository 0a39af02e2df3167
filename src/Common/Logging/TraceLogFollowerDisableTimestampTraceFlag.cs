/*
 * Marker type; enabling its trace flag removes timestamps from TraceLogFollower output.
 */
namespace Common.Logging
{
    public class TraceLogFollowerDisableTimestampTraceFlag
    {
    }
}
