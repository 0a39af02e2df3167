using Common;
using SQL2DB.Extensions;
using SQL2DB.Interfaces;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Queries.Conditions;
using SQL2DB.Language.Relations.Abstract;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Parser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SQL2DB.Language
{
    /// <summary>
    /// Extension helpers for walking and listing bucket trees.
    /// </summary>
    internal static class BucketOperations
    {
        /// <summary>
        /// Yields the bucket itself first, then every descendant depth-first; containers are
        /// recursed, other buckets are leaves.
        /// </summary>
        public static IEnumerable<Bucket> GetSelfAndDescendants(this Bucket argument)
        {
            yield return argument;
            if (argument is IBucketContainer c)
                foreach (var d in c.GetDescendants())
                    foreach (var e in d.GetSelfAndDescendants())
                        yield return e;
        }

        /// <summary>
        /// Collects sub-query relations that can join a nested iteration, searching inner
        /// sub-queries before the relation that holds them.
        /// </summary>
        public static IEnumerable<SubQueryRelation> SelectIncludeableSubQueryRelations(this Bucket argument)
        {
            if (argument is AllCondition c)
            {
                foreach (var r in c.Relations)
                    if (r is SubQueryRelation sq)
                        foreach (var y in sq.SelectIncludeableSubQueryRelations())
                            yield return y;
            }
            else if (argument is SubQueryRelation sqr)
            {
                // A relation whose query is not a SubQueryStatement yields nothing.
                SubQueryStatement? subquery = sqr.Query as SubQueryStatement;
                if (subquery != null)
                {
                    // Inner relations are yielded before the outer one, so the innermost come
                    // first.
                    foreach (var y in subquery.SelectIncludeableSubQueryRelations())
                        yield return y;
                    if (subquery.MakePartOfNestedIteration())
                        yield return sqr;
                }
            }
            else if (argument is SubQueryStatement statement)
            {
                // For a statement only its condition is searched.
                foreach (var r in statement.Condition.SelectIncludeableSubQueryRelations())
                {
                    yield return r;
                }
            }
        }

        /// <summary>
        /// Distinct query columns of the bucket and its descendants; the set drops duplicates, so
        /// order is not kept.
        /// </summary>
        public static IEnumerable<Bucket> GetQueryColumns(this Bucket argument)
        {
            var f = new HashSet<QueryColumn>();
            foreach (Bucket b in argument.GetSelfAndDescendants())
                if (b is QueryColumn qc)
                    f.Add(qc);
            return f;
        }

        /// <summary>
        /// Like the single-bucket overload, but over many roots, with one shared set so a column
        /// shared by several roots appears once.
        /// </summary>
        public static IEnumerable<Bucket> GetQueryColumns(this IEnumerable<Bucket> argument)
        {
            var f = new HashSet<QueryColumn>();
            foreach (Bucket b in argument.SelectMany(b => b.GetSelfAndDescendants()))
                if (b is QueryColumn qc)
                    f.Add(qc);
            return f;
        }

        /// <summary>
        ///   <para>Returns the index in <paramref name="list"/> of the element which fits the specified <paramref name="argument"/>.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The index is counted starting with 1 and the first match is returned.</para>
        ///   <para>If no matching element was found, the method will return 0 or - depending on
        ///     the setting of <paramref name="failifnot"/> - throw an exception.</para>
        /// </remarks>
        /// <param name="list"></param>
        /// <param name="argument"></param>
        /// <param name="failifnot"></param>
        /// <returns></returns>
        public static int FindFieldId(this IEnumerable<Bucket> list, Bucket argument, bool failifnot = true)
        {
            // The result stays 0 until a match is found, so 0 means "not found" and matches are
            // numbered from 1.
            int index = 0, result = 0;
            foreach (var candidate in list)
            {
                if (candidate.IsExpressionEquivalent(argument))
                {
                    // For example, a match at the third element gives index 2 and result 3.
                    result = 1 + index;
                    break;
                }
                index += 1;
            }
            // The non-short-circuit '&' is harmless here because both operands are plain bools.
            if (result == 0 & failifnot)
                throw new ArgumentException("E4212-02: bucket " + argument.ToSQL() + " was not found.");
            return result;
        }

        /// <summary>
        ///  <para>This extension method sets the <see cref="Bucket.StartPosition"/> property.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="bucket"></param>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static T WithPosition<T>(this T bucket, ISQLParserContext reader) where T : Bucket
        {
            // Records where the bucket started in the source, taken from the current token of the
            // reader.
            bucket.StartPosition = reader.Location;
            return bucket;
        }

        /// <summary>
        ///   <para>Create a simple debug output for a bucket. (For a list of buckets see <see cref="ToDebugListing(IEnumerable{Bucket})"/>.)</para>
        /// </summary>
        /// <returns></returns>
        public static string ToDebugListing(this Bucket argument)
        {
            var sb = new StringBuilder();
            foreach (var e in argument.GetSelfAndDescendants())
            {
                // One line per node of the tree: type name, data type or "(undefined)", then SQL
                // text.
                sb.AppendFormat("  [{0,-30}] {1,-20} {2}", e.GetType().Name, DataTypeNameOrUndefined(e), e.ToSQL());
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        ///   <para>Create a simple debug output for a collection of buckets. (For a single bucket see <see cref="ToDebugListing(Bucket)"/>.)</para>
        /// </summary>
        /// <returns></returns>
        public static string ToDebugListing(this IEnumerable<Bucket> buckets)
        {
            var sb = new StringBuilder();
            foreach (var e in buckets)
            {
                // Lists only the given buckets, not their descendants.
                sb.AppendFormat("  {0,-30} {1,-23} {2}", e.GetType().Name.SQLIDQuote(), DataTypeNameOrUndefined(e), e.ToSQL());
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        ///   <para>Returns the data type name of the bucket, or "(undefined)" if none is set or it cannot be determined.</para>
        /// </summary>
        private static string DataTypeNameOrUndefined(Bucket e)
        {
            try
            {
                return e.BucketDataType?.TypeName ?? "(undefined)";
            }
            catch (Exception)
            {
                return "(undefined)";
            }
        }
    }
}
