using Common.Commands;
using System;

namespace Common.Commands
{

    /// <summary>
    /// A Rank object determines how closely a comand matches a command's prefix and it remaining
    /// tokens.
    /// </summary>
    public class Rank : IComparable<Rank>
    {
        /// <summary>
        /// First value used to compare ranks of CommandSelectionResult objects.
        /// </summary>
        public int First { get; internal set; }
        /// <summary>
        /// Remainig value used to compare ranks of CommandSelectionResult objects.
        /// </summary>
        public int Remaining { get; internal set; }
        /// <summary>
        /// Priority value used to compare ranks of CommandSelectionResult objects.
        /// </summary>
        public int Priority { get; internal set; }

        /// <summary>
        /// Compares the current Rank object with another rank object and returns an integer
        /// that indicates whether the current instance precedes, follows, or occurs in
        /// the same position in the sort order as teh other object.
        /// </summary>
        /// <param name="other">A rank to compare with the current ranked object</param>
        /// <returns>A signed number indicating less/zero/greater</returns>
        public int CompareTo(Rank other)
        {
            // Ordering is ascending by First, then ascending by Remaining. Passing a null other
            // throws NullReferenceException.
            int lr = First.CompareTo(other.First);
            if (lr == 0)
            {
                lr = Remaining.CompareTo(other.Remaining);
                // Priority is negated so that a higher priority sorts earlier. For example,
                // rank(1, 2, 5) precedes rank(1, 2, 3).
                if (lr == 0)
                    lr = -Priority.CompareTo(other.Priority);
            }
            return lr;
        }

        /// <summary>
        /// Formatter for debugging purposes only.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "rank(" + First + ", " + Remaining + ", " + Priority + ")";
        }
    }
}
