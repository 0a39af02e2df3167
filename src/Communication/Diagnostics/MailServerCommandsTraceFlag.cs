/*
 * Declares an empty subclass of MailServerTraceFlag with no members or behavior.
 */
namespace Communication.Diagnostics
{
    public class MailServerCommandsTraceFlag : MailServerTraceFlag
    {
    }
}
