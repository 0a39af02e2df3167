namespace BRIVOTEC.Security.Data
{
    /// <summary>
    /// Identifier code to describe a security event
    /// </summary>
    public enum SecurityEventCode
    {
        /// <summary>
        /// Default value for an event that carries no code.
        /// </summary>
        Unspecified = 0,
        /// <summary>
        /// CUBE Node X.509 Auth Certificate created
        /// </summary>
        NodeAuthCertCreate = 1,
        /// <summary>
        /// CUBE Node X.509 Valuation Certificate created
        /// </summary>
        NodeValCertCreate = 2,
        /// <summary>
        /// Access ticket created
        /// </summary>
        AccessTicketCreate = 3,
        /// <summary>
        /// Client certificate check succeeds
        /// </summary>
        ClientCertCheck = 4,
        /// <summary>
        /// Node certificate check succeeds
        /// </summary>
        NodeCertCheck = 5,
        /// <summary>
        /// Access ticket received
        /// </summary>
        AccessTicketReceive = 6,
        /// <summary>
        /// Notification that node certificate is aproaching expiratin
        /// </summary>
        NodeContingentCertIssued = 7,
        /// <summary>
        /// Incoming authentication with node using successor certificate
        /// </summary>
        NodeContingentCertAccepted = 8
    }
}
