/*
 * Turns a bracketed string, [ text ], into an EntityTag holding the string's value, consuming all
 * three entries; any other stack shape is left alone.
 */
using System;

using Common;
using Common.ParserFramework;
using Common.Tokens;

namespace Communication.Server.DAV.Conditions.Rules
{
	internal class EntityTagReductionRule : ReductionRule
	{
		public EntityTagReductionRule()
		{
		}

		private static Predicate[] Pattern3 = new Predicate[]
		{
			PredicateFactory.ClassType(typeof(SquareBracketLeft)),
			PredicateFactory.ClassType(typeof(GeneralString)),
			PredicateFactory.ClassType(typeof(SquareBracketRight))
		};

		public override bool Apply(ReductionStack s, object la)
		{
			if (s.MatchRight(Pattern3))
			{
				s.Replace(3, new Elements.EntityTag(s.Get<Token>(-2)));
				return true;
			}
			return false;
		}
	}
}
