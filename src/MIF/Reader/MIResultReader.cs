using Common;
using MIF.Converters;
using MIF.Data;
using MIF.Exceptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MIF.Reader
{
    using RecordSetTester = Func<MIRecordSet, bool>;

    /// <summary>Provides access to result data from an MIF service.</summary>
    [HtmlConverterBinding("MifToHtmlConverter")]
    public class MIResultReader
    {
        /// <summary>Describes a function that can accept or reject a record-set.</summary>
        /// <param name="path">The container who's <see cref="MIRecordSet"/> we are testing.</param>
        /// <param name="rs">The <see cref="MIRecordSet"/> to test.</param>
        /// <returns>Returns a value indicating if the <see cref="MIRecordSet"/> matches the filter conditions.</returns>
        public delegate bool RecordSetFilter(IEnumerable<string> path, MIRecordSet rs);

        // Private Fields

        private static readonly IEnumerable<MIRecordSet> NoRecordSets = new List<MIRecordSet>();
        /// <summary>
        /// Results added through WithResult, walked in insertion order by every query method;
        /// nothing here ever removes an entry.
        /// </summary>
        private readonly List<MIResult> _results;

        // Construction

        public MIResultReader()
        {
            _results = new List<MIResult>();
        }

        // Public Methods

        /// <summary>Adds the given result to the reader's processing list.</summary>
        /// <param name="result">The <see cref="MIResult"/> to add to the processing list.</param>
        /// <returns>Returns the current <see cref="MIResultReader"/> to allow method chaining.</returns>
        public MIResultReader
        WithResult(MIResult result)
        {
            _results.Add(result);
            return this;
        }

        /// <summary>Gets all <see cref="MIRecordSetResult"/> instances contained in the <see cref="MIResult"/> instances
        /// provided with [<see cref="WithResult(MIResult)"/>].</summary>
        /// <param name="filter">(Optional) A record set filter to be applied to the results; if omitted, matches all instances.</param>
        public IEnumerable<MIRecordSetResult>
        GetRecordSets(RecordSetFilter filter = null)
        {
            var matches = new List<MIRecordSetResult>();
            // A missing filter becomes one that accepts every record set, so the callback below
            // never needs a null check.
            filter = filter ?? ((p, rs) => true);

            // Matches are collected eagerly into a list, so the returned sequence reflects the
            // results as they were when this call ran.
            EnumerateResults(_results, new string[] { }, (p, r) =>
            {
                // A result with no record sets is treated as an empty list rather than skipped, so
                // the loop below simply runs zero times.
                var rcss = r.RecordSets ?? NoRecordSets;

                foreach (var rs in rcss)
                {
                    if (filter(p, rs))
                    {
                        matches.Add(new MIRecordSetResult(p, rs));
                    }
                }
            });

            return matches;
        }

        /// <summary>Gets all record instances of type <typeparamref name="T"/> contained in the <see cref="MIResult"/> instances
        /// provided with [<see cref="WithResult(MIResult)"/>].</summary>
        /// <typeparam name="T">The type of <see cref="IQueryableModel"/> to return as the <see cref="MIRecordResult{T}.Result"/>.</typeparam>
        /// <param name="filter">(Optional) A record set filter to be applied to the results; if omitted, matches all instances.</param>
        public IEnumerable<MIRecordResult<T>>
        GetRecords<T>(RecordSetFilter filter = null)
        {
            // Only record sets whose descriptor's record type is exactly typeof(T) are kept; a
            // descriptor for a derived or related type does not match.
            var rss = GetRecordSets(filter).Where(rs => rs.RecordSet.Descriptor?.RecordType == typeof(T));

            foreach (var rs in rss)
            {
                // OfType silently drops items that are not T, so a record set holding untyped or
                // mixed items yields only the T instances.
                var ts = rs.RecordSet.Items.OfType<T>();

                foreach (var t in ts)
                {
                    yield return new MIRecordResult<T>(rs.Path, t);
                }
            }
        }

        /// <summary>Causes all <see cref="IQueryableModel"/> instances in the [<paramref name="argument"/>] and any child
        /// result objects to be reset to [<see cref="UntypedDataObject"/>], which stores the variable data in a dictionary, instead of the
        /// [<see cref="IQueryableModel"/>] instance provided as the <see cref="MIRecordSet.Descriptor"/> associated with that instance.</summary>
        /// <param name="argument">The <see cref="MIResult"/> to reset.</param>
        /// <param name="applicable">(Optional) Selects the record sets to reset; if omitted, all record sets are reset.</param>
        public MIResult
        MakeUnTyped(MIResult argument, RecordSetTester applicable = null)
        {
            // A missing selector resets every record set in the tree.
            applicable = applicable ?? (rs => true);

            // The argument is changed in place and then returned; results held by this reader are
            // not touched unless the same instance is passed in.
            EnumerateResults(new[] { argument }, new string[] { }, (p, r) =>
            {
                if (r.RecordSets != null)
                {
                    for (int i = 0; i < r.RecordSets.Count; i++)
                    {
                        var rs = r.RecordSets[i];

                        if (applicable(rs))
                        {
                            // Replacing by index inside a for loop rather than foreach avoids
                            // modifying a list while enumerating it.
                            r.RecordSets[i] = MIF.Converters.MIRecordSetConverter.MakeUnTyped(rs);
                        }
                    }
                }
            });

            return argument;
        }

        /// <summary>Gets the collection of exceptions stored in the current <see cref="MIResult"/> (and the instances stored in its
        /// <see cref="MIResult.Results"/> property.</summary>
        /// <returns>Returns a <see cref="MIResultException"/> for each result whose <see cref="MIResult.ErrorMessage"/> is not empty.</returns>
        public IEnumerable<Exception>
        GetErrors()
        {
            var result = new List<Exception>();

            EnumerateResults(_results, new string[] { }, (p, rs) =>
            {
                var error = rs.ErrorMessage;

                // IsNullOrWhiteSpace already covers null, so the separate null test has no effect
                // on which results count; blank or whitespace-only messages produce no exception.
                if (error != null && !string.IsNullOrWhiteSpace(error))
                {
                    result.Add(new MIResultException(error));
                }
            });

            return result;
        }

        public static string
        ToSummaryString(MIResult mr)
        {
            var sb = new StringBuilder();
            ToSummaryString(sb, mr, 0);
            return sb.ToString();
        }

        public
        MIResult GetBottomResult(MIResult result)
        {
            // Follows only the first child at each level, so siblings are ignored; a result with a
            // null or empty Results list is returned as it is.
            while (result.Results != null && (0 < result.Results.Count))
                result = result.Results.First();

            return result;
        }

        public string
        ToSummaryString()
        {
            var sb = new StringBuilder();

            foreach (var result in _results)
                ToSummaryString(sb, result, 0);

            return sb.ToString();
        }

        // Private Methods

        /// <summary>Emits a generalized summary of the content of the <see cref="MIResult"/>.</summary>
        /// <param name="result">The <see cref="StringBuilder"/> to which mark up is appended.</param>
        /// <param name="mr">The <see cref="MIResult"/> that is the subject of the summary.</param>
        /// <param name="depth">A value indicating the depth of the summary (used to identify child items). The initial call passes zero.</param>

        private static void
        ToSummaryString(StringBuilder result, MIResult mr, int depth)
        {
            // Each nesting level indents by two spaces and takes the same two characters from the
            // 40-character path column, keeping the following columns aligned; at depth 3 the
            // indent is 6 and the path column 34.
            var indentWidth = 2 * depth;
            var indent = new string(' ', indentWidth);
            var width = 40 - indentWidth;

            result.AppendFormat(indent + "|{0,-" + width.ToString() + "}|{1,-30}|{2}", mr.ContainerPath, mr.Origin, mr?.ErrorMessage);
            result.AppendLine();

            // Record-set lines carry an extra " ~" prefix, so their path column is two characters
            // narrower again; at depth 0 that is 38.
            width -= 2;
            var rss = mr.RecordSets ?? NoRecordSets;

            foreach (var rs in rss)
            {
                result.AppendFormat(indent + " ~|{0,-" + width.ToString() + "}|{1,5}|{2}", rs.Path, rs.Items?.Count, rs.Descriptor?.RecordType?.Name);
                result.AppendLine();
            }

            // Children are summarised depth-first directly after their parent's record sets, one
            // level deeper.
            foreach (var subresult in mr.Results ?? new List<MIResult>())
                ToSummaryString(result, subresult, depth + 1);
        }

        private void
        EnumerateResults(IEnumerable<MIResult> collection, IEnumerable<string> path, Action<IEnumerable<string>, MIResult> callback)
        {
            collection = collection ?? throw new ArgumentNullException(nameof(collection));

            foreach (var result in collection)
            {
                // The path handed to the callback is the chain of ContainerPath values from the
                // top-level result down to this one.
                var p = path.Concat(new string[] { result.ContainerPath });
                callback(p, result);

                var results = result.Results;

                if (results != null)
                {
                    // Recursion is depth-first, so a parent is always reported before any of its
                    // children.
                    EnumerateResults(results, p, callback);
                }
            }
        }
    }
}
