using System;

using Common.ParserFramework;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    /// <summary>
    /// Reduction transitional rule used to replace instances of light-syntax comments
    /// with an equivalent syntactically correct token.
    /// </summary>
    internal class SingleLineCommentSuffixRule : ReductionRule
    {
        /// <summary>
        /// Merges single line comments into comment indicator tokens.
        /// </summary>
        /// <returns>True if reduction occurs; otherwise false.</returns>
        public override bool Apply(ReductionStack s, object la)
        {
            var ts = (TokenizerReductionStack)s;
            // Only a line break ends a single-line comment. Any other lookahead leaves the stack
            // untouched.
            if (la is LineBreak) {
                int oc = s.Count, c = oc;
                // Scans from the top downwards, so the nearest initiator wins. Everything from it
                // to the top becomes the comment. With Count 5 and the initiator at 2,
                // ConvertRight takes 3 entries.
                while (c > 0) {
                    // Search for the comment initiator.
                    c--;
                    if (s.Match<SingleLineCCommentInitiator>(c)) {
                        ts.ConvertRight<SingleLineCComment>(oc - c);
                        // The rule set is popped only after a comment has been formed.
                        ts.PopRules();
                        return true;
                    }
                }
            }
            return false;
        }

    }

}
