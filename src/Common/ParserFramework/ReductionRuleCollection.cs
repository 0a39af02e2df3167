using System.Collections.Generic;

namespace Common.ParserFramework
{
    /// <summary>
    /// A collection selecting the reduction rules applicable to a stack.
    /// </summary>
    public abstract class ReductionRuleCollection
    {
        /// <summary>
        /// Chooses which rules to try for this stack and lookahead token.
        /// </summary>
        public abstract IEnumerable<ReductionRule> Select(ReductionStack stack, object lookahead);
    }
}
