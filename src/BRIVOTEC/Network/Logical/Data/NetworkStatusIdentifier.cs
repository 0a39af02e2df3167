namespace BRIVOTEC.Network.Logical.Data
{
    /// <summary>
    /// So far undefined network and service status identifiers
    /// </summary>
    /// <remarks>
    /// Must be a pre-baked value 12-bits at most
    /// </remarks>
    internal enum NetworkStatusIdentifier
    {
        /// <summary>
        /// Values must fit in 12 bits, so at most 0xFFF.
        /// </summary>
        ServiceResolver = 0x0001
    }
}
