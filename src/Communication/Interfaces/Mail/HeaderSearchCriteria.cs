/*
 * Declares a MailSearchCriteria subclass constructed from a field name and a key value.
 */
namespace Communication.Interfaces.Mail
{
    public class HeaderSearchCriteria : MailSearchCriteria
    {
        public HeaderSearchCriteria(string fieldname, string keyvalue)
        {
        }
    }
}
