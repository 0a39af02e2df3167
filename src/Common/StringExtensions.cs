namespace Common;

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Common.Html;

public static class StringExtensions
{
    /// <summary>
    /// Quotes a value for messages, SQL literals and headers. The default, single quotes with
    /// embedded single quotes doubled, is also an SQL and DataView filter literal: "it's" gives
    /// 'it''s'. A null value gives the unquoted text null.
    /// </summary>
    public static string Quote(this string argument, QuoteFormat format = QuoteFormat.SingleQuoteEscapeDuplicate)
    {
        if (argument == null)
        {
            return "null";
        }

        switch (format)
        {
            case QuoteFormat.SingleQuoteEscapeDuplicate:
                return "'" + argument.Replace("'", "''") + "'";
            case QuoteFormat.DoubleQuoteEscapeDuplicate:
                return "\"" + argument.Replace("\"", "\"\"") + "\"";
            case QuoteFormat.DoubleQuoteCStyle:
                return argument.CQuote();
            case QuoteFormat.ResourceIdentifier:
                // An attribute value in XML or HTML: the markup characters become entities.
                return "\"" + HtmlEncoding.EncodeXmlText(argument) + "\"";
            case QuoteFormat.RFC822AddrSpec:
                // The angle brackets of a message id or route address, e.g. <id@host>.
                return "<" + argument + ">";
            default:
                throw new ArgumentException("E5301-01: quote format [" + format + "] was not supported.");
        }
    }

    /// <summary>
    /// A C (and C#) string literal: double quotes, with backslash, double quote, CR, LF, TAB and
    /// NUL escaped by a backslash.
    /// </summary>
    public static string CQuote(this string argument)
    {
        var sb = new StringBuilder("\"");
        foreach (char c in argument)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '"': sb.Append("\\\""); break;
                case '\r': sb.Append("\\r"); break;
                case '\n': sb.Append("\\n"); break;
                case '\t': sb.Append("\\t"); break;
                case '\0': sb.Append("\\0"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Double quotes for command lines and batch files, where single quotes do not group.
    /// </summary>
    public static string QuoteHeavy(this string argument) => argument.Quote(QuoteFormat.DoubleQuoteEscapeDuplicate);

    /// <summary>
    /// A bracketed SQL identifier, e.g. [name]; an embedded ']' is doubled.
    /// </summary>
    public static string SQLIDQuote(this string argument) => "[" + argument.Replace("]", "]]") + "]";

    /// <summary>
    /// The text, followed by an alternative form of it in parentheses.
    /// </summary>
    public static string WithAlt(this string argument, string alt) => argument + " (" + alt + ")";

    /// <summary>
    /// Joins the elements' text with the separator (", " by default; null joins with nothing);
    /// no list joins to the empty text.
    /// </summary>
    public static string ToSeparatorList<T>(this IEnumerable<T> argument, string separator = ", ") => string.Join(separator, argument ?? Enumerable.Empty<T>());

    /// <summary>
    /// Joins path elements with '/', without a leading '/': a, b gives "a/b".
    /// </summary>
    public static string ToPath(this IEnumerable<string> argument) => string.Join("/", argument);

    /// <summary>
    /// Joins path elements with '/', behind a leading '/': a, b gives "/a/b", none gives "/".
    /// </summary>
    public static string ToRootedPath(this IEnumerable<string> argument) => "/" + argument.ToPath();

    /// <summary>
    /// Joins path elements with the directory separator of this platform.
    /// </summary>
    public static string ToPlatformPath(this IEnumerable<string> argument) => string.Join(Path.DirectorySeparatorChar, argument);

    public static byte[] ToUTF8(this string argument) => Encoding.UTF8.GetBytes(argument);

    /// <summary>
    /// The SHA-256 digest of the UTF-8 bytes of the text.
    /// </summary>
    public static byte[] ToSHA256(this string argument) => SHA256.HashData(argument.ToUTF8());

    /// <summary>
    /// Removes the suffix once if the text ends with it (ordinal comparison).
    /// </summary>
    public static string TrimSuffix(this string argument, string suffix)
        => argument.EndsWith(suffix, StringComparison.Ordinal) ? argument.Substring(0, argument.Length - suffix.Length) : argument;

    /// <summary>
    /// Removes the prefix once if the text starts with it (ordinal comparison).
    /// </summary>
    public static string TrimPrefix(this string argument, string prefix)
        => argument.StartsWith(prefix, StringComparison.Ordinal) ? argument.Substring(prefix.Length) : argument;

    public static string ToInvariantString(this int argument) => argument.ToString(CultureInfo.InvariantCulture);
}
