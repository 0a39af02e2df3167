using System.Collections.Generic;
using System.Linq;

namespace Common.Commands
{
    /// <summary>
    /// Represents the result of a parsing selection process.
    /// </summary>
    public class CommandSelection
    {
        private readonly List<CommandSelectionResult> _results;
        /// <summary>
        /// Gets the candidates.
        /// </summary>
        /// <value>
        /// The candidates.
        /// </value>
        public IReadOnlyCollection<CommandSelectionResult> Results { get { return _results; } }
        /// <summary>
        /// Returns <b>true</b> if there is exactly one result.
        /// </summary>
        public bool IsConclusive { get { return _results.Count == 1; } }
        /// <summary>
        /// Returns <b>true</b> if there are no results available.
        /// </summary>
        public bool NoMatch { get { return _results.Count == 0; } }

        internal CommandSelection(IEnumerable<CommandSelectionResult> results)
        {
            // Takes a snapshot of the results once, so later changes to the source sequence are
            // not seen. IsConclusive and NoMatch read this list.
            _results = results.ToList();
        }
        /// <inheritdoc/>
        public override string ToString()
        {
            // For example, three candidates give "CommandSelection(3)".
            return GetType().Name + "(" + Results.Count + ")";
        }
    }
}
