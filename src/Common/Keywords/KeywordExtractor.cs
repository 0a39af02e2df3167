/*
 * Walks an XML or HTML-like DOM and turns the words in its text, title and selected meta tags into
 * lowercase keywords, each with one score. A stack of boost values holds the weight of the current
 * context. Extract pushes BaseScore, title and h1 elements push 3 by default, and meta tags push
 * their factor. Each keyword scores 7 times the top of that stack plus its length, divided by a
 * divisor that grows for split-up parts. Each keyword keeps its highest score in a dictionary
 * until the results are detached as KeywordSourceInformation records, which empties it, so one
 * extraction must finish before the next starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Common.Tokenization;
using Common.Tokens;

namespace Common.Keywords
{
    public class KeywordExtractor
    {
        private readonly static System.Collections.Generic.HashSet<string> _headingelements = new HashSet<string>(new[] { "h1", "title", "head" });
        public const long BoostMultipler = 7;

        /// <summary>
        /// Maps each keyword to the best score seen in the current extraction; a later, lower score
        /// for the same keyword is dropped.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, long> _results;
        /// <summary>
        /// Boost values for the nested context; only the top one counts, so nested boosts replace
        /// each other rather than multiply.
        /// </summary>
        private readonly Stack<long> _scoreboost;

        /// <summary>
        /// Boost pushed at the bottom of the stack for each Extract; at 0, plain body text scores
        /// only its length.
        /// </summary>
        protected long BaseScore { get; set; }

        /// <summary>
        /// When set, text nodes are skipped, so only the inner text of titles and the content of
        /// meta tags yield keywords.
        /// </summary>
        public bool MetaOnly { get; set; }

        public string BaseURI { get; protected set; }
        public object DataContext { get; protected set; }
        /// <summary>
        /// Example: inside an h1 the top is 3, giving 21; a boost must have been pushed before this
        /// is read, because Peek on an empty stack throws.
        /// </summary>
        protected long Score => BoostMultipler * this._scoreboost.Peek();

        public KeywordExtractor()
        {
            this._results = new Dictionary<string, long>();
            this._scoreboost = new Stack<long>();
            this.BaseScore = 0;
        }

        public IEnumerable<KeywordSourceInformation> Extract(XmlDocument dom, string originaluri = null, object datacontext = null)
        {
            try
            {
                // Throws ArgumentException when the document has no root element, before any state
                // is touched.
                dom = this.ValidateDOM(dom);

                // Drops results left by an earlier run that failed before they were detached.
                this.ClearResults();

                this.PushBoost(this.BaseScore);

                // The base URI goes into every result, and KeywordSourceInformation throws on a
                // null one.
                this.BaseURI = originaluri ?? dom.BaseURI;
                this.DataContext = datacontext;

                // The root element itself is not checked by ShouldElementBeIncluded or
                // ShouldElementBeBoosted; only its descendants are.
                this.ExtractRecurse(dom.DocumentElement);
            }
            finally
            {
                // Empties the boost stack even when extraction throws, so the next run starts from
                // BaseScore alone.
                this._scoreboost.Clear();
            }

            return this.DetachResults();
        }

        /// <summary>
        /// For derived classes: extracts one element's subtree under the given boost into the same
        /// result dictionary and restores the stack afterwards; the results stay pending until they
        /// are detached.
        /// </summary>
        protected void ExtractElement(XmlElement e, long basescore)
        {
            try
            {
                this.PushBoost(basescore);

                this.ExtractRecurse(e);
            }
            finally
            {
                this.PopBoost();
            }
        }

        /// <summary>
        /// An excluded element loses its whole subtree, text included.
        /// </summary>
        protected virtual bool ShouldElementBeIncluded(XmlElement e)
        {
            var isincluded = true;

            // Is the element marked trough a flag to not be included?
            if (e.HasAttribute("nokeywords"))
                isincluded = false;
            else
            {
                var name = e.LocalName;

                if (name == "code" || name == "xml")
                    isincluded = false;
            }

            return isincluded;
        }

        /// <summary>
        /// The name comparison here is case-sensitive, unlike the title check in ExtractRecurse.
        /// </summary>
        protected virtual bool ShouldElementBeBoosted(XmlElement e, out long factor)
        {
            bool shouldbeboosted;

            var name = e.LocalName;

            if (name == "title" || name == "h1")
            {
                factor = 3;
                shouldbeboosted = true;
            }
            else
            {
                factor = 1;
                shouldbeboosted = false;
            }

            return shouldbeboosted;
        }

        protected void ClearResults()
        {
            this._results.Clear();
        }

        protected IEnumerable<KeywordSourceInformation> DetachResults()
        {
            // ToList builds the records before the dictionary is cleared; the lazy Select alone
            // would see an empty dictionary.
            var results = this._results.Select(e => new KeywordSourceInformation(e.Key, BaseURI, e.Value, DataContext)).ToList();

            this._results.Clear();

            return results;
        }

        /// <summary>
        /// Meta names arrive lowercased; a factor of 0 makes ExtractMeta skip the tag.
        /// </summary>
        protected virtual long GetMetaBoostFactor(string name)
        {
            return name switch
            {
                "keywords" => 5,
                "quasadex:relative:docid" => 3,
                _ => 0
            };
        }

        /// <summary>
        /// Hook for derived classes to reject a lowercased keyword before it is scored; the default
        /// keeps every keyword.
        /// </summary>
        protected virtual bool ShouldKeywordBeIncluded(string value)
        {
            return true;
        }

        private void ExtractRecurse(XmlElement e)
        {
            // A title's inner text is extracted here even under MetaOnly; the loop below then
            // reads its text children again, which changes nothing because only the highest score
            // is kept.
            if (e.LocalName.Equals("meta", StringComparison.InvariantCultureIgnoreCase))
                this.ExtractMeta(e);
            else
            if (e.LocalName.Equals("title", StringComparison.InvariantCultureIgnoreCase))
                this.ExtractText(e, e.InnerText);

            // Included child elements recurse with their boost pushed for the subtree and popped
            // afterwards; XmlText children are tokenized under the current boost, and other node
            // kinds such as comments are passed over.
            for (var node = e.FirstChild; node != null; node = node.NextSibling)
                if (node is XmlElement element)
                {
                    if (this.ShouldElementBeIncluded(element))
                    {
                        var shouldbeboosted = this.ShouldElementBeBoosted(element, out var boost);

                        if (shouldbeboosted)
                            this.PushBoost(boost);

                        this.ExtractRecurse(element);

                        if (shouldbeboosted)
                            this.PopBoost();
                    }
                }
                else
                if (!MetaOnly && node is XmlText text)
                    this.ExtractText(e, node.Value);
        }

        private void ExtractMeta(XmlElement e)
        {
            string name, content;
            var boost = 0L;

            name = e.GetAttribute("name");
            content = e.GetAttribute("content");

            // Lowercased so GetMetaBoostFactor matches names written in any case.
            name = name.ToLower();

            // Content that is only whitespace becomes null and is skipped below.
            content = string.IsNullOrWhiteSpace(content) ? null : content.Trim();

            boost = this.GetMetaBoostFactor(name);

            if (0 < boost && content is object)
                try
                {
                    // The meta boost replaces the current top, so the content of a keywords tag
                    // scores 35 plus its length.
                    this.PushBoost(boost);
                    this.ExtractText(e, content);
                }
                finally
                {
                    this.PopBoost();
                }
        }

        private void ExtractText(XmlElement e, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            // Whitespace stays in the token stream; file delimiter tokens are skipped, and every
            // other token starts at divisor 1.
            foreach (var token in CreateReader().Read(text))
                if (token is FileDelimiter)
                    continue;
                else
                    this.ProcessToken(e, token, 1);
        }

        private XmlDocument ValidateDOM(XmlDocument dom)
        {
            if (dom.DocumentElement is null)
                throw new ArgumentException("E2519-03: keyword argument did not contain a document-element.");

            return dom;
        }

        private void PushBoost(long boost)
        {
            this._scoreboost.Push(boost);
        }

        private void PopBoost()
        {
            this._scoreboost.Pop();
        }

        private TokenReader CreateReader()
        {
            return new TokenReader() { Settings = { OmitWhitespace = false } };
        }

        /// <summary>
        /// Recursively adds a token and the parts derived from it, raising the divisor at each step
        /// so parts score lower than the whole. Whitespace, separator, interpunction and atomic
        /// tokens are dropped silently, and any other unhandled kind is logged at debug level and
        /// dropped.
        /// </summary>
        private void ProcessToken(XmlElement e, Token token, long divisor)
        {
            if (token is Identifier)
            {
                this.AddKeyword(token.Value, divisor);

                // When the converter splits the identifier into several elements, each is added as
                // its own identifier at twice the divisor; for example, inside an h1 a part of
                // length 4 scores ceil((21 + 4) / 2) = 13.
                var camlelements = new CamlNameConverter().ToCamlElements(token.Value);

                if (camlelements.Length > 1)
                    foreach (var element in camlelements)
                        this.ProcessToken(e, new Identifier(element), 2 * divisor);
            }
            else
            if (token is Number)
            {
                // Numbers shorter than three characters are dropped: 42 is skipped, 404 is kept.
                if (token.Value.Length >= 3)
                    this.AddKeyword(token.Value, divisor);
            }
            else
            if (token is SeparatedString || token is UrlString || token is QuotedString)
            {
                var firstcharacter = token.Value.FirstOrDefault();

                // The whole string is kept as a keyword unless it begins with a digit or an
                // underscore; its elements are processed in either case.
                if (!char.IsDigit(firstcharacter) && firstcharacter != '_') 
                    this.AddKeyword(token.Value, divisor);

                // The elements accepted by the filter on the token's type are processed at three
                // times the divisor.
                foreach (var element in token.ToElements(t => token.GetType().IsAssignableFrom(t)))
                    this.ProcessToken(e, element, divisor * 3);
            }
            else
            if (!(token is FileDelimiter) && 
                !(token is Whitespace) && 
                !(token is Separator) && 
                !(token is Interpunction) && 
                !(token is Atomic))
                Log.Debug("W2210-11: token {0} [{1}] ignored.", token, token.GetType().Name);
        }

        private void AddKeyword(string keyword, long divisor)
        {
            // Keywords are compared in invariant lowercase, so Parser and PARSER share one entry.
            keyword = keyword.ToLowerInvariant();

            if (ShouldKeywordBeIncluded(keyword))
            {
                // Example: the word Parser in body text with BaseScore 0 gives 0 + 6 = 6 at
                // divisor 1, and 21 + 6 = 27 inside an h1.
                var score = this.Score + keyword.Length;
                score = (long)Math.Ceiling((1.0d * score) / divisor);

                // A repeated keyword keeps the higher of its stored and new score; scores are
                // never summed.
                if (!this._results.TryGetValue(keyword, out var previous))
                    this._results.Add(keyword, score);
                else
                if (score > previous)
                    this._results[keyword] = score;
            }
        }
    }
}
