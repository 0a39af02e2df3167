namespace BRIVOTEC.MIF.Accessors
{
    /// <summary>
    /// Names of the collections the consensus node accessor answers.
    /// </summary>
    internal static class ConsensusNodeAccessor
    {
        public const string ContingentNodes = nameof(ContingentNodes);
        public const string ContingentRoutes = nameof(ContingentRoutes);
    }
}
