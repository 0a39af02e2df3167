/*
 * Reduction rule that merges tokens at the top of the stack in one of two shapes. GeneralString,
 * Separator, GeneralString is combined by the separator when the separator's priority is at least
 * the lookahead's. An Identifier followed by a Number becomes one DashedString. A combined result
 * that is a UrlString switches the stack into the URL rule set.
 */
using System;
using System.Linq;

using Common.ParserFramework;
using Common.Tokenization.RuleSets;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    internal class SeparatorCoercionRule : UrlReductionRule
    {
        public override bool Apply(ReductionStack s, object la)
        {
            // Refine a zero or more length sequence of GeneralString based on the
            // environment and inferred context.

            if (s.MatchRight(Pattern1)) {
                // <Generic> ( GeneralString Separator GeneralString )
                var priority = ((Token)la).GetSeparatorPriority();
                var separator = s.Get<Separator>(-2); 
                // If the lookahead's priority is higher, nothing is reduced and the method falls
                // through to return false.
                if (separator.GetSeparatorPriority() >= priority) {
                    // AtomicGeneralStringSequence -> GeneralString Separator GeneralString.
                    var combined = separator.CombineTokens(s.Skip(s.Count - 3).OfType<Token>());
                    s.Replace(3, combined);
                    // Implicit 'UrlExpression => GeneralString <Separator> . GeneralString'.
                    if (combined is UrlString && !IsTerminator(la) && !(s.Top is UrlRuleSet)) {
                        // The URL rule set is pushed only when the lookahead does not end a URL
                        // and that set is not already on top, so it is never stacked twice in a
                        // row.
                        s.PushRules(new UrlRuleSet());
                        s.EndReduce(false);
                    }
                    return true;
                }
            }
            else if (s.MatchRight(Pattern2)) {
                // Convert A ( - B ) to 'A-B'
                var A = s.Get<Token>(-2);
                var B = s.Get<Number>(-1);
                // The EmptyToken fills the middle slot, so the DashedString gets three elements
                // even though only two tokens are taken from the stack.
                var toProduce = new DashedString(new Token[] { A, new EmptyToken(), B });
                s.Replace(2, toProduce);
                return true;
            }
            return false;
        }

        private static readonly Predicate[] Pattern1 = new Predicate[] {
            PredicateFactory.ClassType(typeof(GeneralString)),
            PredicateFactory.ClassType(typeof(Separator)),
            PredicateFactory.ClassType(typeof(GeneralString))
        };

        private static readonly Predicate[] Pattern2 = new Predicate[] {
            PredicateFactory.ClassType(typeof(Identifier)),
            PredicateFactory.ClassType(typeof(Number))
        };
    }
}
