/*
 * Internal contract that maps a Bucket argument to a replacement Bucket.
 */
using Common;

namespace SQL2DB.Language.Abstract
{
    internal interface IBucketMap
    {
        Bucket TryGetReplacement(Bucket argument);
        
    }
}
