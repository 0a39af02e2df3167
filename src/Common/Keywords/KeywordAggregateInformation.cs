/*
 * Combines the records of one keyword into an occurrence count and the running integer average of
 * their scores.
 */
namespace Common.Keywords
{
    public class KeywordAggregateInformation : KeywordInformation
    {
        private int _occurs;
        private long _score;

        public KeywordAggregateInformation(string keyword)
            : base(keyword) { }

        public override int Occurs => this._occurs;
        public override long Score => this._score;
        public double Frequency { get; set; }

        /// <summary>
        /// Example: scores 10 then 5 give (1 * 10 + 5) / 2 = 7, because _occurs is read before
        /// ++_occurs and integer division truncates.
        /// </summary>
        public void Aggregate(KeywordInformation k)
        {
            if (_occurs == 0)
            {
                this._score = k.Score;
                this._occurs++;
            }
            else
                this._score = (_occurs * _score + k.Score) / ++_occurs;
        }
    }
}
