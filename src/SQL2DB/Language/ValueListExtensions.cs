/*
 * CombineWith uses Union, so the result keeps the left list's order followed by the right's,
 * dropping duplicates by the buckets' equality.
 */
using System.Linq;

namespace SQL2DB.Language
{
    static class ValueListExtensions
    {
        #region Public Methods

        public static ValueList CombineWith(this ValueList left, ValueList right)
        {
            return new ValueList(left.Union(right));
        }

        #endregion
    }
}
