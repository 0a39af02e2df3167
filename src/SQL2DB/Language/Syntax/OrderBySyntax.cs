/*
 * Parses the items after ORDER BY into one OrderingExpression; each item is an expression followed
 * by an optional ASC or DESC.
 */
using SQL2DB.Language.Queries;
using SQL2DB.Language.DQL;
using SQL2DB.LogicalSchema;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax
{
    class OrderBySyntax
    {
        public static OrderingExpression ParseOrderByClause(ISQLParserContext reader)
        {
            OrderingExpression orderingExpression = new OrderingExpression();
            reader.ReadExpect<BY>();
            do
            {
                // Items without a direction default to ascending, so ORDER BY a DESC, b gives a
                // descending and b ascending.
                SortOrder order = SortOrder.Ascending;
                var expression = reader.ParseExpression();

                if (reader.Read(typeof(DESC)))
                    order = SortOrder.Descending;
                else if (reader.Read(typeof(ASC)))
                    order = SortOrder.Ascending;

                orderingExpression.Add(new OrderingValue(expression, order));
            } while (reader.Read(typeof(Comma)));

            return orderingExpression;
        }
    }
}
