using System.Collections.Generic;

using Common.ParserFramework;
using Common.Tokenization.Rules;

namespace Common.Tokenization.RuleSets
{
    /// <summary>
    /// The rules in use inside a URL: pushed by <see cref="SeparatorCoercionRule"/> when a URL
    /// continues past the lookahead, it extends the URL by each token until a terminator, where
    /// <see cref="UrlTerminationRule"/> pops it.
    /// </summary>
    public class UrlRuleSet : ReductionRuleCollection
    {
        private static readonly ReductionRule[] _rules =
        {
            new UrlCombinationRule(),
            new UrlTerminationRule()
        };

        public override IEnumerable<ReductionRule> Select(ReductionStack stack, object lookahead) => _rules;
    }
}
