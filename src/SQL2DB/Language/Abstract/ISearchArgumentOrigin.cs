/*
 * Exposes IsCovered and takes the covering ISearchArgument through SetConveredByKeyArgument.
 */
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Abstract
{
    public interface ISearchArgumentOrigin
    {
        public bool IsCovered
        {
            get;
        }

        public void SetConveredByKeyArgument(ISearchArgument argument);
    }
}
