/*
 * Holds one keyword found in one source, with the score it got there, the source's URI and an
 * optional context object supplied by the caller; the URI is required, and a null one throws
 * ArgumentNullException.
 */
namespace Common.Keywords
{
    public class KeywordSourceInformation : KeywordInformation
    {
        private readonly long _score;
        private readonly string _originaluri;
        private readonly object _datacontext;

        public override string OriginalURI => this._originaluri;
        public object DataContext => this._datacontext;
        public override long Score => this._score;

        public KeywordSourceInformation(string keyword, string originaluri, long score, object datacontext)
            : base(keyword)
        {
            this._originaluri = originaluri ?? throw new System.ArgumentNullException();
            this._datacontext = datacontext;
            this._score = score;
        }
    }
}
