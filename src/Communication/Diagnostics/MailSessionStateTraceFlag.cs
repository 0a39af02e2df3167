/*
 * Declares an empty MailServerTraceFlag subclass; nothing is stored or computed.
 */
namespace Communication.Diagnostics
{
    public class MailSessionStateTraceFlag : MailServerTraceFlag
    {
    }
}
