using System.Linq;
using Common;
using Common.Tokenization;
using SQL2DB.Language.DQL;

namespace SQL2DB.QueryPlanning.Plans
{
    /// <summary>
    /// Plan step that sorts the output of the previous step by the ordering expression.
    /// </summary>
    internal class Sorting
        : Plan
    {
        public override Plan PreviousStep { get; }

        public OrderingExpression Ordering { get; }

        public Sorting(Plan previous, OrderingExpression ordering)
        {
            PreviousStep = previous;
            Ordering = ordering;
        }

        public override string ToDebugString()
        {
            TokenWriter tokenwriter = new TokenWriter();
            tokenwriter.WriteLine(PreviousStep.ToDebugString());
            tokenwriter.WriteLine("SORTING " + Ordering.Select(e => e.GetReparseableString()).ToSeparatorList());
            return tokenwriter.Text;
        }
    }
}
