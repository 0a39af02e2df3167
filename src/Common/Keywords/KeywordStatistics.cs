/*
 * Collects keyword records from many sources into one aggregate per keyword, kept sorted by
 * keyword, counting how often each keyword appeared and averaging its scores. After the AddRange
 * calls, CalculateFrequencies sets each entry's share of all occurrences.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Keywords
{
    public class KeywordStatistics
    {
        private readonly SortedDictionary<string, KeywordAggregateInformation> _keywords;

        public int Count => this._keywords.Count;
        public IEnumerable<String> Keywords => this._keywords.Keys;
        /// <summary>
        /// Most frequent first; entries with equal counts keep keyword order.
        /// </summary>
        public IEnumerable<KeywordInformation> Entries => this._keywords.Values.OrderByDescending(e => e.Occurs);

        public KeywordStatistics()
        {
            this._keywords = new SortedDictionary<string, KeywordAggregateInformation>();
        }

        /// <summary>
        /// The lookup is lazy and exact: keys are stored in lowercase, so search terms must be
        /// lowercase to match, and unknown terms are skipped.
        /// </summary>
        public IEnumerable<KeywordInformation> SearchEntries(IEnumerable<string> keywords)
        {
            KeywordAggregateInformation ki;

            foreach (var keyword in keywords)
                if (this._keywords.TryGetValue(keyword, out ki))
                    yield return ki;
        }

        public void AddRange(IEnumerable<KeywordInformation> keywords)
        {
            KeywordAggregateInformation ki;

            foreach (var k in keywords)
            {
                if (!this._keywords.TryGetValue(k.Keyword, out ki))
                {
                    ki = new KeywordAggregateInformation(k.Keyword);
                    this._keywords.Add(ki.Keyword, ki);
                }

                ki.Aggregate(k);
            }
        }

        /// <summary>
        /// Example: occurrences of 3 and 1 give frequencies of 0.75 and 0.25; with no keywords the
        /// loop never runs. The frequencies go stale if AddRange runs again.
        /// </summary>
        public void CalculateFrequencies()
        {
            var total = this._keywords.Values.Sum(e => e.Occurs);

            foreach (var item in this._keywords.Values.OrderByDescending(e => e.Occurs))
                item.Frequency = 1.0d * item.Occurs / total;
        }
    }
}
