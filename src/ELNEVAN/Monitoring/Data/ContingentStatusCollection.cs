/*
 * Record source over a list of contingent status rows. GetRecords returns the Items list itself,
 * or null if it was never set.
 */
using System.Collections.Generic;

using QUASADEX.Commands;

namespace ELNEVAN.Monitoring.Data
{
    public class ContingentStatusCollection : RecordSource<ContingentStatusResult>
    {
        public List<ContingentStatusResult> Items;

        public override IEnumerable<object> GetRecords()
        {
            return this.Items;
        }
    }
}
