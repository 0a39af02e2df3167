/*
 * Declares an empty subclass of MailServerTraceFlag without any members at all.
 */
namespace Communication.Diagnostics
{
  public class MailSessionIOTraceFlag : MailServerTraceFlag
  {
  }
}
