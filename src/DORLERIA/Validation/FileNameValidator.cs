using System;
using System.Text.RegularExpressions;

using Common;

using DORLERIA.Exceptions;

namespace DORLERIA.Validation
{
    public static class FileNameValidator
    {
                                        // files can not contain ".:/\\;\"|<>?\"\*" characters.
        private const       String      _filenamenonchars   = "\\\\\\/\\;\\:\\\"\\?\\*\\|\\<\\>";
        /// <summary>
        /// A character class negating the forbidden set, so a file name is one or more characters
        /// none of which is a slash, backslash, semicolon, colon, quote, question mark, asterisk,
        /// pipe or angle bracket.
        /// </summary>
        private const       String      _filenameexcludedset= "[^" + _filenamenonchars + "]";
        private static      Regex       _filename           = new Regex("^" + _filenameexcludedset + "+$");
                                        // attributes can not contain "@\\/,;:\"|<>?\"\*".
        private const       String      _attributenamecomponent = "[A-Za-z0-9][A-Za-z0-9_\\-]*";
        /// <summary>
        /// Attribute names start with ":$" followed by dot-separated components, each beginning
        /// with a letter or digit, e.g. ":$meta.author-2".
        /// </summary>
        private static      Regex       _attributename      = new Regex("^\\:\\$(?<elt>" + _attributenamecomponent + ")(\\.(?<elt>" + _attributenamecomponent + "))*$");

        /// <summary>
        /// tests whether a string is a valid file-name.
        /// </summary>
        public static bool IsValidFileName(this String s)
        {
            return s != null && _filename.IsMatch(s);
        }

        public static bool IsValidAttributeName(this String s)
        {
            return s != null && _attributename.IsMatch(s);
        }

        /// <summary>
        /// Validates a string as a valid file-name.  Throws if not value.
        /// </summary>
        public static String ValidateFileName(this String s)
        {
            if (!IsValidFileName(s))
            {
                throw new InvalidFileNameException($"E2610-09: argument {s.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not accepted as a file-name.");
            }

            return s;
        }

        /// <summary>
        /// validates whether the string is an attribute name.
        /// </summary>
        public static String ValidateAttributeName(this String s)
        {
            if (!IsValidAttributeName(s))
            {
                throw new InvalidAttributeNameException();
            }

            return s;
        }

        /// <summary>
        /// validates either as a file name or as an attribute name
        /// </summary>
        public static String ValidateAttributeOrFileName(this String s)
        {
            // Accepts the string if it matches either form; a null string fails both checks.
            if (!IsValidFileName(s) && !IsValidAttributeName(s))
            {
                throw new InvalidFileNameException($"E2610-10: invalid file or attribute name {s.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} not accepted.");
            }

            return s;
        }
    }
}
