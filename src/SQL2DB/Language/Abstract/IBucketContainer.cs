/*
 * Internal contract for objects that can enumerate their descendant Bucket nodes.
 */
using System.Collections.Generic;
using Common;

namespace SQL2DB.Language.Abstract
{
    internal interface IBucketContainer
    {
        public IEnumerable<Bucket> GetDescendants() ;
    }
}
