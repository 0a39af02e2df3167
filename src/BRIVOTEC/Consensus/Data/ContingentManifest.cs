/*
 * Holds a contingent's minimum and maximum redundancy as plain public fields.
 */
namespace BRIVOTEC.Consensus.Data
{
    using Common;
    using global::MIF;

    using BRIVOTEC.Utilities;

    public class ContingentManifest
    {
        public ContingentManifest()
        {
        }

        public int MinimumRedundancy;
        public int MaximumRedundancy;
    }
}
