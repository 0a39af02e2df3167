/*
 * Declares an empty base class and two empty classes deriving from it.
 */
namespace Communication.Diagnostics
{
    public class Pop3CommandTraceFlag
    {
    }

    public class Pop3ClientCommandTraceFlag : Pop3CommandTraceFlag
    {
    }

    public class Pop3ClientEventsTraceFlag : Pop3CommandTraceFlag
    {
    }
}
