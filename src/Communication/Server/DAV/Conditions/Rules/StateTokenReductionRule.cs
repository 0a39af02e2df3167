/*
 * Replaces a CodedURL enclosed in angle brackets with a StateToken holding that CodedURL,
 * consuming all three entries; any other shape makes Apply return false.
 */
using System;

using Common;
using Common.Tokens;
using Common.ParserFramework;


namespace Communication.Server.DAV.Conditions.Rules
{
	internal class StateTokenReductionRule : ReductionRule
	{
		public StateTokenReductionRule()
		{
		}

		private static Predicate[] Pattern = new Predicate[]
		{
			PredicateFactory.ClassType(typeof(AngleBracketLeft)),
			PredicateFactory.ClassType(typeof(Elements.CodedURL)),
			PredicateFactory.ClassType(typeof(AngleBracketRight))
		};

		public override bool Apply(ReductionStack s, object la)
		{
			if (s.MatchRight(Pattern))
			{
				s.Replace(3, new Elements.StateToken(s.Get<Elements.CodedURL>(-2)));
				return true;
			}
			return false;
		}
	}
}
