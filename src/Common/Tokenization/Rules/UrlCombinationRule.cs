using System;

using Common.ParserFramework;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    /// <summary>
    /// Reduction rule combining previously reduced definite URL and existing
    /// sequences of unreduced tokens.
    /// </summary>
    /// <remarks>
    /// Following a definite URL expression, <see cref="UrlCombinationRule"/>
    /// extends the <see cref="UrlString"/> token with the trailing
    /// <see cref="Token"/>, unless that token terminates the URL.
    /// </remarks>
    internal class UrlCombinationRule : UrlReductionRule
    {
        /// <summary>
        /// Reduces the URL expression.
        /// </summary>
        /// <returns><c>true</c>, if reduce UrlString was applyed, <c>false</c> otherwise.</returns>
        public override bool Apply(ReductionStack s, object la)
        {
            // Any token directly after a UrlString is a candidate for extension. Whether it
            // belongs to the URL is decided by IsTerminator.
            if (s.MatchRight(Pattern1)) {
                // ( UrlString Token ) 
                var prev = s.Get<UrlString>(-2);
                var top = s.Get<Token>(-1);
                // A terminator is left on the stack as a separate entry, so the URL stops growing.
                if (!IsTerminator(top)) {
                    // Do the extension.
                    prev.Extend(top);
                    // prev has already absorbed top in place. Writing it back over both entries
                    // effectively drops top.
                    s.Replace(2, prev);
                    return true;
                }
            }
            return false;
        }

        private static readonly Predicate[] Pattern1 = new Predicate[] {
            PredicateFactory.ClassType(typeof(UrlString)),
            PredicateFactory.ClassType(typeof(Token))
        };
    }
}
