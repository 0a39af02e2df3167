/*
 * The search criteria base. Combine returns right when left is null and otherwise wraps both in a
 * CombinedSearchCriteria, so a null start folds into the first criterion.
 */
namespace Communication.Interfaces.Mail
{
    public abstract class MailSearchCriteria
    {
        public static MailSearchCriteria Combine(MailSearchCriteria left, MailSearchCriteria right)
        {
            if (left == null)
                return right;

            return new CombinedSearchCriteria(left, right);
        }
    }

    public class EmptySearchCriteria : MailSearchCriteria
    {
    }

    public class FlagSearchCriteria : MailSearchCriteria
    {
    }
}
