/*
 * Parses the part of a GROUP BY clause after GROUP: it requires BY, then collects comma-separated
 * expressions in source order into one GroupingExpression.
 */
using SQL2DB.Language.DQL;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax
{
    class GroupBySyntax
    {
        public static GroupingExpression ParseGroupByClause(ISQLParserContext reader)
        {
            GroupingExpression groupingExpression = new GroupingExpression();
            reader.ReadExpect<BY>();
            do
            {
                var expression = reader.ParseExpression();
                groupingExpression.Add(expression);
            } while (reader.Read(typeof(Comma)));

            return groupingExpression;
        }
    }
}
