/*
 * Declares an empty MailServerTraceFlag subclass that carries no behavior at all.
 */
namespace Communication.Diagnostics
{
    public class MailSessionWarningsTraceFlag : MailServerTraceFlag
    {
    }
}
