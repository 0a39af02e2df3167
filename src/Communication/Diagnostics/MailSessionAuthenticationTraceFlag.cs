/*
 * Declares an empty MailServerTraceFlag subclass; it holds no state or logic.
 */
namespace Communication.Diagnostics
{
    public class MailSessionAuthenticationTraceFlag : MailServerTraceFlag
    {
    }
}
