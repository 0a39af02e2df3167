/*
 * Declares an empty base class that several flag classes here derive from.
 */
namespace Communication.Diagnostics
{
    public class MailServerTraceFlag
    {

    }
}
