/*
 * An empty subclass of MailServerTraceFlag, distinct only by its type.
 */
namespace Communication.Diagnostics
{
  public class MailSessionEventsTraceFlag : MailServerTraceFlag
  {
  }
}
