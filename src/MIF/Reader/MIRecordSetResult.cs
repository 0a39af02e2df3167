using MIF.Data;
using System.Collections.Generic;

namespace MIF.Reader
{
    /// <summary>A record set found by <see cref="MIResultReader"/>, with the container path of the result holding it.</summary>
    public class MIRecordSetResult
    {
        /// <summary>The chain of container paths from the top result down to the one holding the record set.</summary>
        public IEnumerable<string> Path { get; }

        public MIRecordSet RecordSet { get; }

        public MIRecordSetResult(IEnumerable<string> path, MIRecordSet recordset)
        {
            Path = path;
            RecordSet = recordset;
        }
    }
}
