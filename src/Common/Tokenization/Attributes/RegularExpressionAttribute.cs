using System;

namespace Common.Tokenization.Attributes
{
    /// <summary>
    /// Associates a regular expression with a class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class), System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1019:Define accessors for attribute arguments", Justification = "doc")]
    public class RegularExpressionAttribute : Attribute
    {
        /// <summary>
        /// Initializes an instance of <see cref="RegularExpressionAttribute"/>.
        /// </summary>
        public RegularExpressionAttribute(string e, int priority = Tokens.TokenPriority.SimpleToken)
        {
            // The expression is stored as given, without being validated or compiled here.
            Expression = e;
            // Priority defaults to 10 when the attribute leaves it out.
            Priority = priority;
        }

        /// <summary>
        /// String containing the regular expression.
        /// </summary>
        public string Expression { get; private set; }

        /// <summary>
        /// A value indicating the relative strength of a raw match.
        /// </summary>
        public int Priority { get; private set; }
    }
}
