/*
 * Plan step that groups the previous step's output. Its debug text is the previous plan's text
 * followed by an AGGREGATION line that lists the grouping expressions in reparseable form.
 */
using System.Linq;
using Common;
using Common.Tokenization;
using SQL2DB.Language.DQL;
using SQL2DB.Language.Queries.Conditions;

namespace SQL2DB.QueryPlanning.Plans
{
    internal class Aggregation
        : Plan
    {
        public override Plan PreviousStep { get; }

        public GroupingExpression Grouping { get; }

        public Aggregation(Plan previous, GroupingExpression grouping)
        {
            Grouping = grouping;
            PreviousStep = previous;
        }

        public override string ToDebugString()
        {
            TokenWriter tokenwriter = new TokenWriter();
            // Write adds no line break after the previous plan's text, unlike Sorting, which uses
            // WriteLine.
            tokenwriter.Write(PreviousStep.ToDebugString());
            tokenwriter.WriteLine("AGGREGATION " + Grouping.Select(e => e.GetReparseableString()).ToSeparatorList());
            return tokenwriter.Text;
        }
    }
}
