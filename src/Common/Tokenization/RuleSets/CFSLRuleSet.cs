using System.Collections.Generic;

using Common.ParserFramework;
using Common.Tokenization.Rules;

namespace Common.Tokenization.RuleSets
{
    /// <summary>
    /// The rules in use inside a C-family single-line comment: pushed where a
    /// <see cref="Tokens.SingleLineCCommentInitiator"/> starts one, it leaves the tokens as they
    /// are until the line break, where <see cref="SingleLineCommentSuffixRule"/> turns them into
    /// one comment and pops it.
    /// </summary>
    public class CFSLRuleSet : ReductionRuleCollection
    {
        private static readonly ReductionRule[] _rules =
        {
            new SingleLineCommentSuffixRule()
        };

        public override IEnumerable<ReductionRule> Select(ReductionStack stack, object lookahead) => _rules;
    }
}
