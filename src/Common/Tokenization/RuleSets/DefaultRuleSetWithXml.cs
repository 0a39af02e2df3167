using System.Collections.Generic;

using Common.ParserFramework;
using Common.Tokenization.Rules;

namespace Common.Tokenization.RuleSets
{
    /// <summary>
    /// The rules a <see cref="TokenReader"/> uses by default: they join the atomic tokens into
    /// URL separators, dotted, dashed and path strings, URLs, wildcard strings and XML documents.
    /// </summary>
    /// <remarks>
    /// The rules are tried in the order listed. "://" must be one separator before the separators
    /// are coerced, and a URL is terminated only after the strings before its terminator are
    /// joined.
    /// </remarks>
    public class DefaultRuleSetWithXml : ReductionRuleCollection
    {
        private static readonly ReductionRule[] _rules =
        {
            new UrlSeparatorRule(),
            new SeparatorCoercionRule(),
            new WildcardCombinationRule(),
            new UrlTerminationRule(),
            new XmlDocumentRule()
        };

        public override IEnumerable<ReductionRule> Select(ReductionStack stack, object lookahead) => _rules;
    }
}
