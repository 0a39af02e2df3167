/*
 * Declares a MailSearchCriteria subclass constructed from a single string argument.
 */
namespace Communication.Interfaces.Mail
{
    public class SinceSearchCriteria : MailSearchCriteria
    {
        public SinceSearchCriteria(string argument)
        {
        }
    }
}
