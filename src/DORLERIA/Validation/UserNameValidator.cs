using System;
using System.Linq;
using System.Text.RegularExpressions;

using Common;

using DORLERIA.Exceptions;
using DORLERIA.Security;
using DORLERIA.Security.Data;

namespace DORLERIA.Validation
{
    public static class UserNameValidator
    {
        /// <summary>
        /// This parser validates the argument as a valid user-name as described by user-name.
        /// </summary>
        static readonly private Regex UserNameParser    // anonymous, public or 
                                    = new Regex("^(anonymous|public|[\\w\\.]+/[0-9A-Z]+)$");

        static readonly private Regex CommonNameParser  // anonymous, public or name
                                    = new Regex("^(anonymous|public|([\\w\\.]+))$");

        /// <summary>
        /// parses a (common) user name
        /// 
        /// /// -> "anonymous"
        /// public
        /// hostname/KeyID
        /// EmailAddress/KeyID
        /// identifier/KeyID
        /// </summary>
        public static UserNameInfo ParseUserName(String argument, bool nothrow = false)
        {
            String[] comparts;
            String commonpart;
            UserNameInfo result = new UserNameInfo();

            if (String.IsNullOrWhiteSpace(argument))
            {
                throw new ArgumentNullException(nameof(argument));
            }

            try
            {
                // split up the argument into two parts at first occurence of the slash character ('/').
                // this results in 1 or 2 parts.
                // If 1, we only have a common part, else we have a common part and an akid/kid part.
                comparts = argument.Split(new char[] { '/' }, 2);
                // the base name is the substring from the first part.
                result.BaseName = comparts.First();
                // the common part.
                commonpart = result.BaseName;
                // the tail is the second part (if it exists).
                String tail = comparts.Skip(1).FirstOrDefault();

                // if the tail exists, it must be siting starting at position 0 (begin of string), 
                // a valid key-identifier, encoded with a special variant of base-32 algorithms.  
                // if we have an invalid format, the parse fails.
                //
                // we store the key-identifier if it is found.
                if (tail != null)
                {
                    // The tail must decode as base-32; on success the decoded bytes are stored as
                    // the key identifier.
                    if (!Base32Encoding.TryGetBytes(tail, out result.KeyID))
                    {
                        throw new ArgumentException("E5142-07: key-identifier expected.");
                    }
                }

                // the common part can be one of three kinds:
                //
                // user names
                //      Email Name
                //      Host Name (fqdn)
                //      Common identifier name.

                // remove wildcard, if we want to validate it.
                if (commonpart.StartsWith("*."))
                {
                    commonpart = commonpart.Substring(2);
                }

                // Order matters: a name is tested as an email first, then host name, then
                // identifier, and the first match sets BaseKind.
                if (NameValidation.ValidateEmailName(commonpart))
                {
                    result.BaseKind     = UserBaseNameKind.EmailName;
                }
                else if (NameValidation.ValidateHostName(commonpart))
                {
                    result.BaseKind     = UserBaseNameKind.HostName;
                }
                else if (NameValidation.ValidateIdentifier(commonpart))
                {
                    result.BaseKind     = UserBaseNameKind.Identifier;
                }
                else // Exception
                {
                    throw new ArgumentException("E5142-09: username common part not accepted.");
                }

                // if we found a key-identifier, and a common part is of kind EmailName, we have bad news.
                if (result.KeyID != null && result.BaseKind == UserBaseNameKind.EmailName)
                {
                    throw new InvalidOperationException("E5142-10: can not use an email-name with a key-identifier.");
                }

                // success
                result.IsValid = true;
            }
            catch (Exception error)
            {
                if (!nothrow)
                {
                    throw new InvalidUserNameException(
                        $"E5142-08: username argument {argument.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not accepted.", error);
                }

                result.Error = error;
            }

            return result;
        }

        public static bool IsValidUserName(String argument)
        {
            bool result = false;

            if (!String.IsNullOrWhiteSpace(argument))
            {
                // Accepts "anonymous", "public", or a word-and-dot name followed by a slash and
                // uppercase letters or digits; anything NameValidation treats as a qualified name
                // also passes.
                result = UserNameParser.IsMatch(argument) || NameValidation.IsQualifiedName(argument);
            }

            return result;
        }

        public static bool IsValidGroupName(String argument)
        {
            bool result = false;

            if (!String.IsNullOrWhiteSpace(argument))
            {
                // Only the "group:" prefix is checked, so "group:" alone is accepted.
                result = argument.StartsWith("group:");
            }

            return result;
        }

        /// <summary>
        /// Matching is exact and case-sensitive; null returns false.
        /// </summary>
        public static bool IsBuiltInGroupName(String argument)
        {
            if (argument == "anonymous" || argument == "public")
            {
                return true;
            }

            return false;
        }

        public static bool IsValidCommonName(String argument)
        {
            if (String.IsNullOrWhiteSpace(argument)) { return false; }
            return CommonNameParser.IsMatch(argument);
        }
    }
}
