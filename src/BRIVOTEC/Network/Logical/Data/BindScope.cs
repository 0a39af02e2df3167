namespace BRIVOTEC.Network.Logical.Data
{
    /// <summary>
    /// Identifies the endpoint scope for an endpoint instance
    /// </summary>
    public enum BindScope
    {
        /// <summary>
        /// Scope of the endpoints that are returned.
        /// </summary>
        Default = 0,
        Local = 1,
        Public = 2,
        /// <summary>
        /// The public endpoints together with those of the connected adapters, where service
        /// names are published and looked up.
        /// </summary>
        Publication = 3
    }
}
