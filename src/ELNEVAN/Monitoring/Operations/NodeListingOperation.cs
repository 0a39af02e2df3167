/*
 * Asks the named contingent's viewer for its node collection. It adds the ContingentNodeResult
 * descriptor first and then the collection, the same order the other listings use.
 */
using System.Threading.Tasks;

using QUASADEX.Database;

using ELNEVAN.Monitoring.Abstract;
using ELNEVAN.Monitoring.Data;

namespace ELNEVAN.Monitoring.Operations
{
    internal class NodeListingOperation : ViewerOperation
    {
        protected override async Task Run()
        {
            var result = await ContingentManager.OpenContingent(Request!.ContingentName).Viewer.GetContingentNodes();
            
            Results.Add(RecordSetDescriptorFactory.GetDescriptor(typeof(ContingentNodeResult)));
            Results.Add(result);
        }
    }
}
