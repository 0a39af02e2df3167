using System.Collections.Generic;
using Common.Tokenization;
using SQL2DB.Language;

namespace SQL2DB.QueryPlanning.Plans
{
    /// <summary>
    /// Plan step that buffers the rows of the previous step; Values stays null when no value list
    /// is given.
    /// </summary>
    internal class Spooling
        : Plan
    {
        public override Plan PreviousStep { get; }

        public ValueList Values { get; }

        public Spooling(Plan previous, IEnumerable<Bucket> values = null)
        {
            PreviousStep = previous;
            Values = (values != null) ? new ValueList(values) : null;
        }

        public override string ToDebugString()
        {
            TokenWriter tokenwriter = new TokenWriter();
            tokenwriter.Write(PreviousStep.ToDebugString());
            tokenwriter.WriteLine("SPOOLING");
            return tokenwriter.Text;
        }
    }
}
