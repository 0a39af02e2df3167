/*
 * Closes a parenthesised group into a NoTagList and merges neighbouring NoTagLists, so consecutive
 * groups such as (a) (b) collapse into one list holding both groups in order.
 */
using System;

using Common;
using Common.ParserFramework;

namespace Communication.Server.DAV.Conditions.Rules
{
	internal class NoTagListReductionRule : ReductionRule
	{
		public NoTagListReductionRule()
		{
		}

		private static Predicate[] Pattern1 = new Predicate[]
		{
			PredicateFactory.ClassType(typeof(Common.Tokens.ParenthesisLeft)),
			PredicateFactory.ClassType(typeof(Elements.SimpleConditionList)),
			PredicateFactory.ClassType(typeof(Common.Tokens.ParenthesisRight))
		};

		private static Predicate[] Pattern2 = new Predicate[]
		{
			PredicateFactory.ClassType(typeof(Elements.NoTagList)),
			PredicateFactory.ClassType(typeof(Elements.NoTagList))
		};

		public override bool Apply(ReductionStack s, object la)
		{
			if (s.MatchRight(Pattern1))
			{
				s.Replace(3, new Elements.NoTagList(s.Get<Elements.SimpleConditionList>(-2)));
				return true;
			}
			// Merging appends the right list's groups to the left one and keeps the left instance.
			if (s.MatchRight(Pattern2))
			{
				s.Replace(2, s.Get<Elements.NoTagList>(-2).Extend(s.Get<Elements.NoTagList>(-1)));
				return true;
			}
			return false;
		}
	}
}
