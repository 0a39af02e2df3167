/*
 * Tests whether a constraint's columns include a given name: one test checks only the first column
 * without regard to case, the other checks every column with case-sensitive string equality.
 */
using SQL2DB.LogicalSchema;
using System.Linq;

namespace SQL2DB.Extensions
{
    internal static class IConstraintExtensions
    {
        public static bool MatchFirstColumn(this IConstraint constraint, string name)
        {
            // First() throws InvalidOperationException when the constraint has no columns.
            return constraint.Columns.First().MatchName(name);
        }

        public static bool MatchAnyColumn(
            this IConstraint constraint,
            string name)
        {
            return constraint.Columns
                .Where(c => c.Name == name)
                .Any();
        }
    }
}
