/*
 * Collects plain text. Each WithContent call turns every <...> run into a space and collapses
 * whitespace runs to a single space. For example, "<b>Hi</b>\n there" becomes " Hi there".
 * GetSummary returns null while nothing has been added.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Presentation.PHTML
{
    public class SummaryBuilder
    {
        private StringBuilder _buffer = new StringBuilder();
        public SummaryBuilder WithContent(string text)
        {
            text = Regex.Replace(text, @"<[^>]+>", new MatchEvaluator(m => { return " "; }));
            text = Regex.Replace(text, @"\s+", new MatchEvaluator(m => { return " "; }));
            _buffer.Append(text);
            return this;
        }
        public string GetSummary()
        {
            if (0 >= _buffer.Length) return null;
            return _buffer.ToString();
        }
    }
}
