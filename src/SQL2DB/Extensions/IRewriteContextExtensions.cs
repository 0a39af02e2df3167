/*
 * Writes an arbitrary rewrite argument into a rewrite context according to its runtime type, so
 * SQL text can be rebuilt from a mix of elements, tokens and plain strings.
 */
using Common;
using SQL2DB.Language;
using SQL2DB.Tokens;
using System;

namespace SQL2DB.Extensions
{
    internal static class IRewriteContextExtensions
    {
        public static void Write(
            this IRewriteContext writer,
            object argument)
        {
            // The order of the type tests matters: an object that implements both interfaces is
            // written through GetReparseableString(writer) and never through the overload that
            // returns a value.
            if (argument is ISQLRewriteElement se)
            {
                se.GetReparseableString(writer);
            }
            else if (argument is ISQLRewriteable ss)
            {
                // The returned value is written recursively, so it may itself be a string, a token
                // or another element.
                Write(writer, ss.GetReparseableString());
            }
            else if (argument is QuotedString qs)
            {
                writer.Append(qs.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate));
            }
            else if (argument is Token tk)
            {
                // Token text is appended as is, with no quoting.
                writer.Append(tk.Value);
            }
            else if (argument is string t)
            {
                writer.Append(t);
            }
            else
            {
                // A null argument also ends up here, because no type test matches it.
                throw new ArgumentException("E4196-09: rewrite argument [" + argument + "] was not accepted.");
            }
        }
    }
}
