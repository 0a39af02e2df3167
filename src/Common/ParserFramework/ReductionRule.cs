namespace Common.ParserFramework
{
    /// <summary>
    /// A rule applied to a reduction stack given the lookahead.
    /// </summary>
    public abstract class ReductionRule : PredicateFactory
    {
        /// <summary>
        /// Applies the rule to the stack.
        /// </summary>
        /// <returns><c>true</c> if a reduction occurred; otherwise <c>false</c>.</returns>
        public abstract bool Apply(ReductionStack s, object la);

        /// <summary>
        /// The name of the rule.
        /// </summary>
        public virtual string Name => GetType().Name;
    }
}
