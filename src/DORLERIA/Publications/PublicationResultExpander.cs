/*
 * Flattens publication results lazily into one bucket per binding, pairing each binding with its
 * result, so a result with two bindings yields two buckets.
 */
using System.Collections.Generic;
using System.Linq;
using DORLERIA;
using DORLERIA.Publications.Data;

namespace DORLERIA.Publications
{
    public static class PublicationResultExpander
    {
        public static IEnumerable<PublicationResultBucket> GetBuckets(this IEnumerable<PublicationResult> prlist)
        {
            return prlist.SelectMany(
                pr => pr.Bindings.Select(b => new PublicationResultBucket(b, pr)));
        }
    }
}
