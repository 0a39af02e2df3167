/*
 * Record source for node rows; GetRecords returns the Nodes list unchanged.
 */
using QUASADEX.Commands;
using Common;
using System.Collections.Generic;

namespace ELNEVAN.Monitoring.Data
{
    public class ContingentNodeCollection : RecordSource<ContingentNodeResult>
    {
        public List<ContingentNodeResult>? Nodes;

        public override IEnumerable<object> GetRecords() => Nodes;

    }
}
