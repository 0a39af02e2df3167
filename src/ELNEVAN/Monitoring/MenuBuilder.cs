/*
 * Returns one fixed action-menu string per row type. The row passed in is never read.
 */
using ELNEVAN.Monitoring.Data;

namespace ELNEVAN.Monitoring
{
    internal  class MenuBuilder
    {
        public string GetActions(ContingentNodeResult result)
        {
            return "Properties - Status";
        }

        public string GetActions(ContingentManifestResult result)
        {
            return "Properties - Refresh";
        }
    }
}
