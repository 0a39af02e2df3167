using System.Collections.Specialized;
using System.Linq;

namespace Common
{
    public static class NameValueCollectionExtensions
    {
        /// <summary>
        /// The entries as "name=value" joined with the separator, such as a connection string
        /// "Provider=VDB;Data Source=x".
        /// </summary>
        public static string ToAttributeList(this NameValueCollection collection, string separator = ";")
        {
            return collection.AllKeys.Select(key => key + "=" + collection[key]).ToSeparatorList(separator);
        }
    }
}
