/*
 * Declares another empty MailServerTraceFlag subclass, adding no fields or methods.
 */
namespace Communication.Diagnostics
{
    public class MailServerEventsTraceFlag : MailServerTraceFlag
    {
    }
}
