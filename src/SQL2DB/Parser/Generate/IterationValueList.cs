/*
 * Extends a value list with optional sort and group column lists, each created on first use. The
 * With methods change and return the same instance, so chained calls keep adding to one object.
 */
using System.Collections.Generic;

using SQL2DB.Language;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Parser.Generate
{
    internal class IterationValueList : ValueList
    {
        public List<SortColumn> GroupColumns { get; private set; }

        public List<SortColumn> SortColumns { get; private set; }

        public IterationValueList(ValueList values)
            : base(values)
        {
        }

        public IterationValueList(IEnumerable<Bucket> buckets)
            : base(buckets)
        {
        }

        /// <summary>
        /// Because this instance is returned, reassigning the result, as ValidateIterationValues
        /// does, keeps the same list.
        /// </summary>
        public IterationValueList WithSortColumn(SortColumn column)
        {
            this.SortColumns ??= new List<SortColumn>();
            this.SortColumns.Add(column);

            return this;
        }

        public IterationValueList WithGroupColumn(SortColumn column)
        {
            this.GroupColumns ??= new List<SortColumn>();
            this.GroupColumns.Add(column);

            return this;
        }
    }
}
