using System.Collections.Generic;
using System.Linq;
using System.Text;
using DORLERIA;
using Common;

namespace DORLERIA.Extensions
{
    /// <summary>
    /// operations on paths.
    /// </summary>
    /// <remarks>
    /// DORLERIA protocol arguments for paths don't specify whether the final name is an attribute
    /// or not, so that after calling the Read method, we can't
    /// be sure whether the binding source was an attribute.
    /// This class exists to help with that uncertainty.
    /// </remarks>
    static class PathOperations
    {
        /// <summary>
        /// Splits the string into names first, then wraps the names so the attribute uncertainty
        /// can be resolved later.
        /// </summary>
        public static PathInfo SplitPathInfo(this string path)
        {
            return new PathInfo(path.SplitPath());
        }

        public static string CombineNames(this IEnumerable<string> names)
        {
            // Joins names with "/" and no leading or trailing separator; for example a, b, c gives
            // "a/b/c". No names give an empty string.
            var sb = new StringBuilder();
            foreach(var name in names)
            {
                // Testing the builder's length, not the loop index, means a leading empty name
                // adds no separator, so "", "x" gives "x".
                if(0 < sb.Length)
                {
                    sb.Append("/");
                }
                sb.Append(name);
            }
            return sb.ToString();
        }
    }
}
