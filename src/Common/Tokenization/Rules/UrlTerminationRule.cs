using System;
using System.Linq;

using Common.ParserFramework;
using Common.Tokenization.RuleSets;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    /// <summary>
    /// Reduction rule responsible for terminating URL expressions.  
    /// </summary>
    /// <remarks>
    /// Once a URL expression is terminated, continued processing of a token set
    /// should return to the domain of the root <see cref="Tokenizer"/>.
    /// </remarks>
    internal class UrlTerminationRule : UrlReductionRule
    {
        /// <summary>
        /// Acts only when the lookahead ends a URL. Otherwise the URL keeps growing through the
        /// other rules.
        /// </summary>
        public override bool Apply(ReductionStack s, object la)
        {
            if (!IsTerminator(la)) return false;
            Token tok;
            UrlString expression = null;
            var ts = (TokenizerReductionStack)s;
            // start is a negative offset from the top, with -1 the topmost entry.
            var start = -1;
            var state = 1; // State indicates position in the URL expression.

            // Walks downwards from the top. A terminator met before the pattern completes means
            // nothing is reduced.
            for (; start >= -ts.Count; start--) {
                ts.TryGet(start, out tok);
                // First check for termination.  Termination outside of the bounds of the 
                // URL component signals normal (return false) reduction.
                if (IsTerminator(tok)) break;

                // The URL expression is of the form
                // URL = <identifier> SEPERATOR-LIST <expression with URL separator> | UrlString
                if (state == 1) {
                    // Look for the URL separator.
                    if (tok is ColonSeparator)
                        state = 2;  // When the match occurs, advance the state.
                } else if (state == 2) {
                    // Identifier, then separator: the range from the identifier to the top becomes
                    // a new UrlString.
                    if (tok is Identifier) {
                        // An identifier precedes the separator: the expression is complete.
                        state = 0;
                        break;
                    }
                    // Any other token before the separator leaves state at 2, and the rule returns
                    // false.
                    if (!(tok is UrlString)) break;
                    // The separator follows an existing UrlString, which is extended.
                    state = 0;
                    expression = (UrlString)tok;
                    break;
                }
            }

            // Leave the URL rule set, if it is active.
            if (ts.Top is UrlRuleSet) ts.PopRules();

            if (state != 0) return false;

            // GetRange(start, 0) includes the identifier. With the identifier at -4, four entries
            // are replaced by one UrlString.
            if (expression == null) {
                var finish = s.GetRange(start, 0).OfType<Token>();
                s.Replace(-start, new UrlString(finish));
            } else {
                // start + 1 skips the existing UrlString itself. It absorbs the tokens above it in
                // place and then replaces the whole range.
                expression.Extend(s.GetRange(start + 1, 0).OfType<Token>().ToArray());
                s.Replace(-start, expression);
            }

            ts.EndReduce(false);
            return true;
        }
    }
}
