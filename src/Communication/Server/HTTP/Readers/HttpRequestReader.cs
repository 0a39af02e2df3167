/*
 * Keeps each request's first header line as Query instead of adding it to HeaderLines, and clears
 * it whenever the reader resets.
 */
namespace Communication.Server.HTTP.Readers
{
    public class HttpRequestReader : HttpHeaderReader
    {
        public string Query { get; private set; }

        protected override void EnterInitial()
        {
            Query = null;
            base.EnterInitial();
        }

        protected override void ProcessFirstLine(string line)
        {
            Query = line;
        }
    }
}
