/*
 * Builds query replies fluently: each With method changes this instance, creates its list on first
 * use and returns the same instance for chaining. A result carries record sets, an optional error
 * message and nested results from sub-sources.
 */
using MIF.Data;
using System.Collections.Generic;

namespace MIF
{
    /// <summary>
    /// Represents result of query
    /// </summary>
    public class MIResult : Abstract.MIPDU
    {
        // container path -- if not within path..
        public string ContainerPath;
        public string ErrorMessage;
        // product or algorithm name
        public string Origin;
        // payload
        public List<MIRecordSet> RecordSets;
        public List<MIResult> Results;
        public MIResult() { }

        #region Contributors
        /// <summary>
        /// A null record set is skipped, so it adds nothing.
        /// </summary>
        public MIResult WithRecordSet(MIRecordSet rs)
        {
            if (null != rs)
            {
                RecordSets = RecordSets ?? new List<MIRecordSet>();
                RecordSets.Add(rs);
            }
            return this;
        }

        public MIResult WithErrorMessage(string message)
        {
            // A null message keeps the previous one instead of clearing it.
            ErrorMessage = message ?? ErrorMessage;
            return this;
        }

        public MIResult WithNestedResult(MIResult sourceresult)
        {
            Results = Results ?? new List<MIResult>();
            Results.Add(sourceresult);
            return this;
        }

        public MIResult WithNestedResults(IEnumerable<MIResult> sourceresults)
        {
            Results = Results ?? new List<MIResult>();
            Results.AddRange(sourceresults);
            return this;
        }
        #endregion
    }
}
