/*
 * Renders a rewrite element to SQL text by letting it write into a fresh RewriteContext and
 * returning that context's ToString result.
 */
using SQL2DB.Language;
using SQL2DB.Parser;

namespace SQL2DB.Extensions
{
    internal static class ISQLRewriteElementExtensions
    {
        public static string ToSQL(this ISQLRewriteElement rewrite)
        {
            var callback = new RewriteContext();

            rewrite.GetReparseableString(callback);

            return callback.ToString();
        }
    }
}
