using System;

using Common.ParserFramework;
using Common.Tokenization.Locations;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    /// <summary>
    /// Reduction rule detecting character sequence matching '://' and 
    /// replacing the sequence with a URL separator.
    /// </summary>
    internal class UrlSeparatorRule : ReductionRule
    {
        /// <summary>
        /// 把匹配 `://` 的序列替换为 URL 分隔符。
        /// </summary>
        /// <returns><c>true</c>, if a separator was finded, <c>false</c> otherwise.</returns> 
        public override bool Apply(ReductionStack s, object la)
        {
            // The colon and both slashes must be the three topmost entries, in that order.
            if (s.MatchRight(Pattern)) {
                // The new location runs from the start of the colon to the end of the second
                // slash. It throws ArgumentException if either end token has no location.
                s.Replace(3, new UrlSeparator().WithLocation(
                    new ImmutableTokenLocation(s.Get<Token>(-3), s.Get<Token>(-1))));
                return true;
            }
            return false;
        }

        /// <summary>
        /// ExactType is used, so subclasses of these token types do not form a URL separator.
        /// </summary>
        private static readonly Predicate[] Pattern = new [] {
            PredicateFactory.ExactType(typeof(SimpleColonSeparator)),
            PredicateFactory.ExactType(typeof(ForwardSlash)),
            PredicateFactory.ExactType(typeof(ForwardSlash))
        };
    }
}
