/*
 * Builds SimpleConditionList groups: the first leaf after an opening parenthesis starts a new
 * group, and each further leaf is appended to that group in place.
 */
using System;

using Common;
using Common.ParserFramework;
using Common.Tokens;

namespace Communication.Server.DAV.Conditions.Rules
{
	internal class ConditionListReductionRule : ReductionRule
	{
		public ConditionListReductionRule()
		{
		}

		private static Predicate[] Pattern1 = new Predicate[]
		{
			PredicateFactory.ClassType(typeof(Elements.SimpleConditionList)),
			PredicateFactory.ClassType(typeof(Elements.SimpleConditionListElement))
		};

		private static Predicate[] Pattern2 = new Predicate[]
		{
			PredicateFactory.ClassType(typeof(ParenthesisLeft)),
			PredicateFactory.ClassType(typeof(Elements.SimpleConditionListElement))
		};

		public override bool Apply(ReductionStack s, object la)
		{
			if (s.MatchRight(Pattern1))
			{
				s.Replace(2, s.Get<Elements.SimpleConditionList>(-2).Extend(s.Get<Elements.ConditionListElement>(-1)));
				return true;
			}
			// Only the element is replaced, so the opening parenthesis stays on the stack for
			// NoTagListReductionRule to pair with the closing one.
			if (s.MatchRight(Pattern2))
			{
				s.Replace(1, new Elements.SimpleConditionList(s.Get<Elements.ConditionListElement>(-1)));
				return true;
			}
			return false;
		}
	}
}
