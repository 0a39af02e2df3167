/*
 * Another empty MailServerTraceFlag subclass, differing only in its type identity.
 */
namespace Communication.Diagnostics
{
    public class MailSessionRawDataTraceFlag : MailServerTraceFlag
    {
    }
}
