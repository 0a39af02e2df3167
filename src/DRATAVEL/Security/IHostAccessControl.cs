using System.Collections.Generic;
using DRATAVEL.Data;


namespace DRATAVEL.Security
{
    /// <summary>
    /// Interface to an implementation of broker logic for an DRATAVELDA data access
    /// that performs role based access control with principal determined from the
    /// outcome of an authentication protocol state machine, implemented in CUBE4296 stream
    /// </summary>
    public interface IHostAccessControl
    {
        /// <summary>
        /// Returns true only when the ticket grants the requested level.
        /// </summary>
        bool CheckAccess(IAuthorizationTicket ticket, PermissionLevel level);
        bool InvalidateAccess(IEnumerable<string> names);
    }
}
