/*
 * Wraps a leaf condition preceded by the identifier not in an Invert, consuming both entries; the
 * word test is left to Identifier.Match.
 */
using System;
using System.Linq;

using Common;
using Common.ParserFramework;
using Common.Tokens;

namespace Communication.Server.DAV.Conditions.Rules
{
	internal class InvertReductionRule : ReductionRule
	{
		public InvertReductionRule()
		{
		}

		public override bool Apply(ReductionStack s, object la)
		{
			// With fewer than two entries the pair cannot exist, so the rule declines before any
			// lookup.
			if (s.Count < 2)
			{
				return false;
			}
			Identifier rightmost;
			if (!s.TryGet<Identifier>(-2, out rightmost) || !rightmost.Match("not"))
			{
				return false;
			}
			Elements.SimpleConditionListElement candidate;
			if (!s.TryGet<Elements.SimpleConditionListElement>(-1, out candidate))
			{
				return false;
			}
			s.Replace(2, new Elements.Invert(candidate));
			return true;
		}
	}
}
