using System.Collections.Generic;

namespace DORLERIA.Changes
{
    /// <summary>
    /// type-safe set of filter arguments introduce during major refactor. Replaces the set of ChangeSet URL parameters.
    /// </summary>
    public class ChangeSetFilterArgs
    {
        /// <summary>
        /// the changeset being filtered.
        /// </summary>
        public ChangeSet ChangeSet;
        /// <summary>
        /// the path to the node or "null" it we're enumrating over all the changes in the filter.
        /// </summary>
        public IEnumerable<string> Path;
        /// <summary>
        /// the current change being visited (including ancestor changes).
        /// </summary>
        public Change Change;
        /// <summary>
        /// informs the adapter not to recurse the produced change if it so chooses.
        /// </summary>
        public bool DisableRecurse;
        /// <summary>
        /// when present, this is the array of ancestor changes as they recurse down the tree.
        /// </summary>
        public Change[] Ancestors;
    }
}
