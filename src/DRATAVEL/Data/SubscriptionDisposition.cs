namespace DRATAVEL.Data
{
    /// <summary>
    /// Describes the outcome of a subscription request
    /// </summary>
    public enum SubscriptionDisposition
    {
        /// <summary>
        /// Value unspecified
        /// </summary>
        Unspecified = 0,
        /// <summary>
        /// A new subscription becomes active
        /// </summary>
        Active = 1,
        /// <summary>
        /// A new imminent subscription is entered
        /// </summary>
        Inserted = 3,
        /// <summary>
        /// The imminent subscription becomes active
        /// </summary>
        Updated = 4,
        /// <summary>
        /// No subscription was found
        /// </summary>
        NotFound = 6,
        /// <summary>
        /// The subscription has been removed
        /// </summary>
        Deleted = 7
    }
}
