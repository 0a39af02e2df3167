/*
 * An empty subclass of MailServerTraceFlag with no fields or methods.
 */
namespace Communication.Diagnostics
{
    public class MailSessionVerboseTraceFlag : MailServerTraceFlag
    {
    }
}
