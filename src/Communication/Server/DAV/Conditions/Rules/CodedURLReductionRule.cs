/*
 * Builds CodedURL nodes from the raw tokens between angle brackets, growing one node a token at a
 * time. Each Apply tries the five patterns in turn against the rightmost stack entries. It then
 * replaces the matched entries with a new or extended CodedURL, or returns false when none match.
 */
using System;
using System.Linq;

using Common;
using Common.ParserFramework;
using Common.Tokens;

namespace Communication.Server.DAV.Conditions.Rules
{
	internal class CodedURLReductionRule : ReductionRule
	{
		public CodedURLReductionRule()
		{
		}

		private static Predicate[] Pattern1 = new Predicate[]
		{
			PredicateFactory.ClassType(typeof(GeneralString)),
			PredicateFactory.ClassType(typeof(GeneralString))
		};

		private static Predicate[] Pattern2 = new Predicate[]
		{
			PredicateFactory.ClassType(typeof(GeneralString)),
			PredicateFactory.ClassType(typeof(SimpleColonSeparator))
		};

		private static Predicate[] Pattern3 = new Predicate[]
		{
			PredicateFactory.ClassType(typeof(Elements.CodedURL)),
			PredicateFactory.ClassTypes(new Type[]
			{
				typeof(GeneralString),
				typeof(DashSeparator),
				typeof(SimpleColonSeparator)
			})
		};

		private static Predicate[] Pattern4 = new Predicate[]
		{
			PredicateFactory.ClassType(typeof(GeneralString)),
		};

		private static Predicate[] Pattern5 = new Predicate[]
		{
			PredicateFactory.ClassTypes(new Type[]
			{
				typeof(PathSeparator),
				typeof(DashSeparator),
				typeof(SimpleColonSeparator)
			}),
			PredicateFactory.ClassType(typeof(Elements.CodedURL)),
		};

		public override bool Apply(ReductionStack s, object la)
		{
			bool result = true;
			// Example: the string urn then a colon form CodedURL urn: here; a following string x
			// then matches Pattern3 and extends the same object to urn:x.
			if (s.MatchRight(Pattern1) || s.MatchRight(Pattern2))
			{
				s.Replace(2, new Elements.CodedURL(s.Get<Token>(-2)).Extend(s.Get<Token>(-1)));
			}
			else if (s.MatchRight(Pattern3))
			{
				s.Replace(2, s.Get<Elements.CodedURL>(-2).Extend(s.Get<Token>(-1)));
			}
			else if ((la is AngleBracketRight) && s.MatchRight(Pattern4))
			{
				s.Replace(1, new Elements.CodedURL(s.Get<Token>(-1)));
			}
			else if (s.MatchRight(Pattern5))
			{
				s.Replace(2, s.Get<Elements.CodedURL>(-1).Prepend(s.Get<Token>(-2)));
			}
			else
			{
				result = false;
			}
			return result;
		}
	}
}
