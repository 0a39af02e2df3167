/*
 * Pairs an ordering value with a field ID for sorting. The sort order is read through from the
 * ordering value rather than stored separately, and rewriting as SQL writes that ordering value
 * out. A helper inverts sort orders.
 */
using SQL2DB.Extensions;
using SQL2DB.Language;
using SQL2DB.Language.DQL;

namespace SQL2DB.LogicalSchema
{
    /// <summary>
    /// a query column and a sort order
    /// </summary>
    public class SortColumn : ISQLRewriteElement
    {
        internal OrderingValue Value { get; }

        public SortOrder Order => this.Value.Order;

        public int FieldID { get; }

        internal SortColumn(OrderingValue value, int fieldid)
        {
            this.Value = value;
            this.FieldID = fieldid;
        }
        /// <summary>
        /// Convenience form that wraps the bucket and order in a new OrderingValue before
        /// delegating.
        /// </summary>
        internal SortColumn(Bucket value, SortOrder order, int fieldid) : this(new OrderingValue(value, order), fieldid )
        {
        }

        void ISQLRewriteElement.GetReparseableString(IRewriteContext sb)
        {
            sb.Write(this.Value);
        }
    }
    public static class SortOrderExtensions
    {
        /// <summary>
        /// Any value other than Ascending becomes Ascending, and Ascending becomes Descending. For
        /// example, Descending.Invert() gives Ascending.
        /// </summary>
        public static SortOrder Invert(this SortOrder order)
        {
            if (order != SortOrder.Ascending)
            {
                return SortOrder.Ascending;
            }
            return SortOrder.Descending;
        }
    }
}
