namespace DRATAVEL.Security
{
    /// <summary>
    /// Declares the requirements to an implementing authorization ticket
    /// </summary>
    public interface IAuthorizationTicket
    {
        /// <summary>
        /// Authentication state indication; false when unauthenticated
        /// </summary>
        bool IsAuthenticated { get; }
        /// <summary>
        /// Sign-on method (authentication method) identifier
        /// </summary>
        string AuthenticationMethod { get; }
        /// <summary>
        /// Identifies the key used at sign-on.
        /// </summary>
        string KeyIdentifier { get; }
        /// <summary>
        /// The identifier that InvalidateAccess takes in order to revoke this ticket.
        /// </summary>
        string SessionIdentifier { get; }
        /// <summary>
        /// User account name of the authenticated user
        /// </summary>
        string UserName { get; }

    }
}
