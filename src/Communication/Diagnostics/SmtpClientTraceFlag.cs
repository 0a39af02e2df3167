/*
 * Declares an empty base class and eight empty subclasses of it. None of them holds fields or
 * methods, so the types differ only by their identity and their shared base class.
 */
namespace Communication.Diagnostics
{
    public class SmtpClientTraceFlag
    {
    }

    public class SmtpClientWarningsTraceFlag : SmtpClientTraceFlag
    {
    }

    public class SmtpClientVerboseTraceFlag : SmtpClientTraceFlag
    {
    }

    public class SmtpClientMimeContentTraceFlag : SmtpClientTraceFlag
    {
    }

    public class SmtpClientIOTraceFlag : SmtpClientTraceFlag
    {
    }

    public class SmtpClientAPITraceFlag : SmtpClientTraceFlag
    {
    }

    public class SmtpClientStateTraceFlag : SmtpClientTraceFlag
    {
    }

    public class SmtpClientEventsTraceFlag : SmtpClientTraceFlag
    {
    }

    public class SmtpClientCredentialsTraceFlag : SmtpClientTraceFlag
    {
    }
}
