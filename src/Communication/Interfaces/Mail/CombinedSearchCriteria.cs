/*
 * Builds a mail search criterion that holds its parts as one flat array.
 */
using System.Linq;

namespace Communication.Interfaces.Mail
{
    public class CombinedSearchCriteria : MailSearchCriteria
    {
        public readonly MailSearchCriteria[] Elements;

        public CombinedSearchCriteria(MailSearchCriteria left, MailSearchCriteria right)
        {
            // If left is already combined, its elements are reused, so (A+B)+C yields [A, B, C];
            // right is appended unflattened.
            Elements = ((left as CombinedSearchCriteria)?.Elements ?? new[] { left }).Concat(new[] { right }).ToArray();
        }
    }
}
