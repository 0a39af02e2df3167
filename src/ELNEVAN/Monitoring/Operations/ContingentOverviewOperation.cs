using System.Threading.Tasks;

using QUASADEX.Database;

using BRIVOTEC.Contingent;

using ELNEVAN.Monitoring.Abstract;
using ELNEVAN.Monitoring.Data;

using Common;

namespace ELNEVAN.Monitoring.Operations
{
    /// <summary>
    /// Returns contingent member(s) (units).
    /// </summary>
    internal class ContingentOverviewOperation :
        ViewerOperation
    {
        /// <summary>
        /// Returns nothing when the group has no manifest.
        /// </summary>
        protected override async Task Run()
        {
            var entry = ContingentManager.OpenContingent(Request!.ContingentName);

            var manifest = await entry.GetManifestAsync();

            if (manifest != null)
                Results.Add(ConvertManifest(manifest));    
        }

        // Instead of adding these attributes to the actual store, we create a wrapper for the view only...
        private ContingentManifestResult ConvertManifest(IContingentManifest manifest)
        {
            var result = new ContingentManifestResult
            {
                ContingentName = manifest.ContingentName,
                DisplayName = manifest.DisplayName ?? manifest.ContingentName,             
            };
            // The menu is built after the result exists because the menu builder takes it as
            // input.
            result.Actions = new MenuBuilder().GetActions(result);
            return result;
        }
    }
}
