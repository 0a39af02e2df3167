/*
 * Parses a FROM-clause table expression into a tree of table sources. Parse reads one table, then
 * repeatedly asks ParseJoin for a join on its right; each join found becomes the new left side.
 * For example, a JOIN b ON x JOIN c ON y yields a left-deep tree in which a and b are joined
 * first. ParseTable reads an alias and skips any bracketed table hint, and ParseJoin runs a small
 * state machine over the join keywords.
 */
using SQL2DB.Exceptions;
using SQL2DB.Language.Queries.Sources;
using SQL2DB.LogicalSchema;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax
{
    /// <summary>
    /// Implements the BNF: <br/>
    /// 
    /// <pre>
    /// &lt;table-expression&gt;     ::= &lt;table-spec&gt; &lt;join-clause&gt;*;
    ///
    /// &lt;table-spec&gt;           ::= &lt;table-name&gt; [["AS"] &lt;t-identifier&gt;];
    ///
    /// &lt;join-clause&gt;          ::= ","  &lt;table-spec&gt;
    /// 			 |  "JOIN"  &lt;table-spec&gt; &lt;join-condition&gt;?
    /// 			 |  "INNER JOIN"  &lt;table-spec&gt; &lt;join-condition&gt;
    /// 			 |  "LEFT OUTER JOIN"  &lt;table-spec&gt; &lt;join-condition&gt;
    /// 			 |  "RIGHT OUTER JOIN"  &lt;table-spec&gt; &lt;join-condition&gt;;
    ///
    /// &lt;join-condition&gt;       ::= "ON" "(" &lt;condition&gt; ")";
    /// </pre>
    /// </summary>
    class FromSyntax
    {
        /// <summary>
        /// ParseJoin returns null when no join keyword follows, which ends the loop and returns the
        /// tree built so far.
        /// </summary>
        public static ITableSource Parse(ISQLParserContext reader)
        {
            ITableSource left = ParseTable(reader);
            while (true)
            {
                ITableSource right = ParseJoin(left, reader);
                if (right == null)
                    break;

                left = right;
            }
            return left;
        }

        #region private
        private static ITableSource ParseTable(ISQLParserContext reader)
        {
            bool hasIgnoredIndexHint = false;
            ITableAlias alias = reader.ParseTableAlias();

            // A hint is introduced either by WITH, which is consumed here, or directly by '(',
            // which is left for ReadBracketOpen. Its tokens are then read and discarded up to the
            // first ')', so the table source keeps only the alias.
            if (reader.Current is WITH withCallTarget)
            {
                hasIgnoredIndexHint = true;
                reader.Read();
            }
            else if (reader.Current is BracketOpen bracktetOpenReferTable)
            {
                hasIgnoredIndexHint = true;
            }
            if (hasIgnoredIndexHint)
            {
                reader.ReadBracketOpen();
                while (!reader.Match(typeof(BracketClose)))
                    reader.Read();

                reader.ReadBracketClose();
            }

            return new SingleTableSource(alias);
        }

        private static ITableSource ParseJoin(ITableSource leftside, ISQLParserContext reader)
        {
            // States: 1 reads the join keyword, 2 reads an optional OUTER after LEFT or RIGHT, 5
            // requires JOIN after INNER, LEFT or RIGHT, 6 reads the table and its condition, and 0
            // ends the machine. INNER and a bare JOIN keep the default Inner type.
            int state = 1;
            var joinType = JoinType.Inner;
            ITableSource rightside;
            ITableSource result = null;
            while (state > 0)
            {
                switch (state)
                {
                    // <join-clause>
                    case 1:
                        // When no join keyword is found, state becomes 0 while result is still
                        // null, which tells Parse that the table expression is finished.
                        if (reader.Read(typeof(INNER)))
                            state = 5;
                        else if (reader.Read(typeof(LEFT)))
                        {
                            joinType = JoinType.Left;
                            state = 2;
                        }
                        else if (reader.Read(typeof(RIGHT)))
                        {
                            joinType = JoinType.Right;
                            state = 2;
                        }
                        else if (reader.Read(typeof(JOIN)))
                            state = 6;
                        else if (reader.Read(typeof(Comma)))
                        {
                            joinType = JoinType.Cross;
                            state = 6;
                        }
                        else
                            state = 0;
                        break;
                    // "OUTER"?
                    case 2:
                        reader.Read(typeof(OUTER));
                        state = 5;
                        break;
                    // "JOIN" <table-spec>
                    case 5:
                        reader.ReadExpect<JOIN>();
                        state = 6;
                        break;
                    // <table-spec> <join-condition>
                    case 6:
                        rightside = ParseTable(reader);
                        Bucket condition;
                        // Every join except the comma form requires ON and a condition, including
                        // a bare JOIN. Comma joins are Cross joins with a null condition.
                        if (joinType != JoinType.Cross)
                        {
                            reader.ReadExpect<ON>();
                            condition = reader.ParseCondition();
                        }
                        else
                            condition = null;

                        result = new JoinedTableSource(leftside, rightside, joinType, condition);
                        state = 0;
                        break;
                }
            }
            return result;
        }
        #endregion
    }
}
