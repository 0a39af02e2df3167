/*
 * Binds untagged groups to a preceding resource state token: a StateToken followed by a NoTagList
 * becomes a TaggedList, and each further NoTagList is merged into it.
 */
using System;

using Common;
using Common.ParserFramework;

namespace Communication.Server.DAV.Conditions.Rules
{
	internal class TaggedListReductionRule : ReductionRule
	{
		public TaggedListReductionRule()
		{
		}

		public override bool Apply(ReductionStack s, object la)
		{
			if (s.MatchRight(Pattern1))
			{
				// The new TaggedList copies the NoTagList's groups rather than the NoTagList
				// itself, so its children are SimpleConditionLists.
				s.Replace(2, new Elements.TaggedList(s.Get<Elements.StateToken>(-2)).Extend(s.Get<Elements.NoTagList>(-1)));
				return true;
			}
			else if (s.MatchRight(Pattern2))
			{
				s.Replace(2, s.Get<Elements.TaggedList>(-2).Extend(s.Get<Elements.NoTagList>(-1)));
				return true;
			}
			else if (s.MatchRight(Pattern3))
			{
				s.Replace(3, new Elements.NoTagList(new Elements.SimpleConditionList(s.Get<Elements.StateToken>(-2))));
				return true;
			}
			return false;
		}

		private static Predicate[] Pattern1 = new Predicate[]
		{
			PredicateFactory.ClassType(typeof(Elements.StateToken)),
			PredicateFactory.ClassType(typeof(Elements.NoTagList))
		};

		private static Predicate[] Pattern2 = new Predicate[]
		{
			PredicateFactory.ClassType(typeof(Elements.TaggedList)),
			PredicateFactory.ClassType(typeof(Elements.NoTagList))
		};

		private static Predicate[] Pattern3 = new Predicate[]
		{
			PredicateFactory.ClassType(typeof(Common.Tokens.ParenthesisLeft)),
			PredicateFactory.ClassType(typeof(Elements.StateToken)),
			PredicateFactory.ClassType(typeof(Common.Tokens.ParenthesisRight))
		};
	}
}
