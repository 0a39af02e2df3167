/*
 * Builds a filter list through chained calls. Each call adds one argument to the public Filters
 * list and returns the same instance.
 */
using System.Collections.Generic;

namespace QUASADEX.Commands.Database.Parameters
{
    public class RecordSetFilteringParameters
    {
        /// <summary>
        /// Arguments stay in the order they were added, and duplicates are kept.
        /// </summary>
        public List<RecordSetFilterArgument> Filters = new();
        public RecordSetFilteringParameters WithFilter(string property, string condition, bool hidden = false)
        {
            return WithFilter(new RecordSetFilterArgument()
            {
                Property = property,
                Condition = condition,
                IsHidden = hidden
            });
        }

        /// <summary>
        /// Does the same as WithFilter with hidden set to true.
        /// </summary>
        public RecordSetFilteringParameters WithHiddenFilter(string property, string condition)
        {
            return WithFilter(new RecordSetFilterArgument()
            {
                Property = property,
                Condition = condition,
                IsHidden = true
            });
        }

        /// <summary>
        /// Returning this lets calls be chained on one instance.
        /// </summary>
        private RecordSetFilteringParameters WithFilter(RecordSetFilterArgument argument)
        {
            Filters.Add(argument);
            return this;
        }
    }
}
