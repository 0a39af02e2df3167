namespace DRATAVEL.Security
{
    /// <summary>
    /// Simple <see cref="IAuthorizationTicket"/> implemenation holding the basic attribtues.
    /// </summary>
    public class AuthorizationTicket : IAuthorizationTicket
    {
        /// <summary>
        /// Tells if the ticket represents an authenticated user.
        /// </summary>
        public bool IsAuthenticated { get; set; }

        /// <summary>
        /// The method used to produce the ticket, which
        /// should contain the string "Certificate" for
        /// certificate authentication service.
        /// </summary>
        public string AuthenticationMethod { get; set; }

        /// <summary>
        /// The key identifier of the authenticating certificate;
        /// </summary>
        public string KeyIdentifier { get; set; }
    
        /// <summary>
        /// Ticket origin indicator;
        /// </summary>
        public string Origin { get; set; }
    
        /// <summary>
        /// The session identifier to be used in further authorization.
        /// </summary>
        public string SessionIdentifier { get; set; }

        /// <summary>
        /// The user name.
        /// </summary>
        public string UserName { get; set; }
    }
}
