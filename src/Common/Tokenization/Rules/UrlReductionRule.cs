using Common.ParserFramework;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    /// <summary>
    /// Base for the URL rules, sharing one definition of what ends a URL.
    /// </summary>
    internal abstract class UrlReductionRule : ReductionRule
    {
        /// <summary>
        /// Indicates if the specified token indicates termination of a URL 
        /// expression.
        /// </summary>
        /// <returns><c>true</c>, if an terminator was finded, <c>false</c> otherwise.</returns>
        protected bool IsTerminator(object token)
        {
            // Only the token's type is tested. A null token matches none of these and counts as a
            // non-terminator.
            return 
                // The below token types are indicators of termination for location types.  
                // As an example, suppose a URL is specified as {@ "http://test.com" @}.
                // In this case, the end of the string (actually produced as a normal token) 
                // terminates the url.
                token is Semicolon ||
                // List separators also terminate URLs as {@ "http://test, http://hi" @}.
                token is CommaSeparator || token is VerticalBar ||
                // Whitespace terminates a URL as is the case for "http://test http://hi"
                token is Whitespace ||
                // Some angle bracketing constructs like "<Authors><Author>...</Author></Authors>".
                // Note that in cases like this, creating the URI is wrong (this does happen).
                token is AngleBracketLeft || token is AngleBracketRight ||
                token is EndOfFile;
        }

    }
}
