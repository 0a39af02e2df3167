using System.Linq;
using System.Threading.Tasks;

using QUASADEX.Database;


using ELNEVAN.Monitoring.Abstract;
using ELNEVAN.Monitoring.Data;

namespace ELNEVAN.Monitoring.Operations
{
    /// <summary>
    /// Returns a list of all status.
    /// </summary>
    internal class ContingentListing :
        ViewerOperation
    {
        /// <summary>
        /// Result order is descriptor first, then the records it describes.
        /// </summary>
        protected override async Task Run()
        {
            var all = await ContingentManager.GetContingents();

            Results.Add(RecordSetDescriptorFactory.GetDescriptor(typeof(ContingentStatusResult)));
            Results.Add(ConvertToCollection(all));
        }

        // Instead of adding these attributes to the actual store, we create a wrapper for the view only...
        private ContingentStatusCollection ConvertToCollection(System.Collections.Generic.IEnumerable<IContingentEntry> list)
        {
            return new ContingentStatusCollection
            {
                Items = list.Select(ConvertToStatusResult).ToList()
            };
        }
    }
}
