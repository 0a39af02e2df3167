/*
 * Supplies the condition parser's reduction rules. Select ignores the stack and lookahead and
 * returns the same shared list of seven rules, in the listed order, every time, so each rule must
 * itself reject stacks it does not match.
 */
using System.Collections.Generic;

using Common.ParserFramework;

using Rules = Communication.Server.DAV.Conditions.Rules;

namespace Communication.Server.DAV.Conditions
{
	internal class ConditionRuleCollection : ReductionRuleCollection
	{
		public override IEnumerable<ReductionRule> Select(ReductionStack stack, object lookahead) => _rules;

		private static List<ReductionRule> _rules = new List<ReductionRule>(new ReductionRule[]
		{
			new Rules.CodedURLReductionRule(),
			new Rules.StateTokenReductionRule(),
			new Rules.EntityTagReductionRule(),
			new Rules.ConditionListReductionRule(),
			new Rules.NoTagListReductionRule(),
			new Rules.TaggedListReductionRule(),
			new Rules.InvertReductionRule()
		});
	}
}
