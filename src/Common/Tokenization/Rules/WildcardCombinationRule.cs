/*
 * Reduction rule that builds wildcard sequences at the top of the stack. A WildcardString followed
 * by a Wildcard, GeneralString or Separator absorbs that token. A Wildcard preceded by a
 * GeneralString or Separator, or followed by a GeneralString, Separator or Atomic, is merged with
 * its neighbour into a new WildcardString. Pattern0 is tested first, so an existing WildcardString
 * is extended before a new one is made.
 */
using System;
using System.Linq;

using Common.ParserFramework;
using Common.Tokenization.RuleSets;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    /// <summary>
    /// Reduction rule detects the presence of combinations of <see cref="WildcardString"/>,
    /// <see cref="Wildcard"/>, and more specific <see cref="Token"/> types like 
    /// a single <see cref="GeneralString"/>.
    /// </summary>
    internal class WildcardCombinationRule : UrlReductionRule
    {
        public override bool Apply(ReductionStack s, object la)
        {
            WildcardString prev;
            
            if (s.MatchRight(Pattern0)) {
                s.TryGet<WildcardString>(-2, out prev);
                s.TryGet(-1, out Token top);

                // The top token is appended to the existing WildcardString's elements, and only
                // the top entry is popped, so the extended WildcardString stays where it was.
                prev.SetElements(prev.Elements.Concat(new[] { top }));
                s.PopRight(1);
                return true;
            }
            if (s.MatchRight(Pattern1) || s.MatchRight(Pattern2)) {
                var left = s.Get<Token>(-2);
                var top = s.Get<Token>(-1);
                s.Replace(2, new WildcardString(left, top));
                return true;
            }
            return false;
        }

        private static readonly Predicate[] Pattern0 = new[] {
            PredicateFactory.ClassTypes(typeof(WildcardString)),
            PredicateFactory.ClassTypes(
                typeof(Wildcard), typeof(GeneralString), typeof(Separator))
        };

        private static readonly Predicate[] Pattern1 = new[] {
            PredicateFactory.ClassTypes(
                typeof(GeneralString), typeof(Separator)),
            PredicateFactory.ClassTypes(typeof(Wildcard))
        };

        private static readonly Predicate[] Pattern2 = new[] {
            PredicateFactory.ClassTypes(typeof(Wildcard)),
            PredicateFactory.ClassTypes(
                typeof(GeneralString), typeof(Separator), typeof(Atomic))
        };
    }
}
