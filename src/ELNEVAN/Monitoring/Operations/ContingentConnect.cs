/*
 * Opens the named contingent and returns its status row; there is no asynchronous work, so an
 * already completed task is returned.
 */
using System.Threading.Tasks;


using ELNEVAN.Monitoring.Abstract;

namespace ELNEVAN.Monitoring.Operations
{
    internal class ContingentConnect : ViewerOperation
    {
        protected override Task Run()
        {
            var entry = ContingentManager.OpenContingent(Request!.ContingentName);
            Results.Add(ConvertToStatusResult(entry));
            return Task.FromResult(0);
        }
    }
}
