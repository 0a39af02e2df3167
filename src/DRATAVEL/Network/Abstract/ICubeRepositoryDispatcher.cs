using System.Collections.Generic;
using DRATAVEL.Security;
using Security.Context;
using DRATAVEL.Data;

namespace DRATAVEL.Network.Abstract
{
    /// <summary>
    /// Interface for configuration and supervision of a service dispatcher
    /// </summary>
    public interface ICubeRepositoryDispatcher
    {
        /// <summary>
        /// Security context for the node owning the service
        /// </summary>
        ISecurityContext Security { get; }
        /// <summary>
        /// Collection of servers dispatching service requests
        /// </summary>
        IEnumerable<ICubeRepositoryServer> Servers { get; }
        /// <summary>
        /// Collection of service names managed by this dispatcher
        /// </summary>
        string[] Services { get; }
        /// <summary>
        /// The repository service name
        /// </summary>
        string RepositoryName { get; }
        /// <summary>
        /// Checks whether a given ticket permits a requested service
        /// </summary>
        /// <param name="ticket">Service ticket</param>
        /// <param name="level">Required service level</param>
        /// <param name="sigref">Optional reference to the active signer</param>
        /// <returns>True, service is permitted, false otherwise</returns>
        bool CheckAccess(IAuthorizationTicket ticket, PermissionLevel level, SignerReference sigref = null);
        /// <summary>
        /// Invalidates a collection of tickets
        /// </summary>
        /// <param name="names">Collection of session identifiers</param>
        /// <returns>True, tickets were invalidated, false otherwise</returns>
        /// <remarks>This method could be critical for system security</remarks>
        bool InvalidateAccess(params string[] names);
    }
}
