using System.Collections.Generic;
using System.Linq;

namespace Common
{
    /// <summary>
    /// Represents a tree result captured by <see cref="NamedOperatorParselet"/>.
    /// </summary>
    ///
    public class TreeResult<T>
    {
        /// <summary>
        /// Path to <see cref="Value"/> (empty if top node).
        /// </summary>
        public string[] Path { get; }

        /// <summary>
        /// <see cref="Value"/> of node.
        /// </summary>
        public T Value { get; }

        internal TreeResult(IEnumerable<string> path, T value)
        {
            // Copies the path into an array, so later changes to the source sequence do not change
            // Path; a null path throws.
            Path = path.ToArray();
            Value = value;
        } // constructor
    } // class TreeResult
} // namespace Common
