/*
 * Fixed ticket that always reports an authenticated user named supervisor, with no key or session
 * identifier.
 */
using DRATAVEL.Data;
using DRATAVEL.Security;

namespace DRATAVEL.Network
{
    class SupervisorAuthorizationTicket : IAuthorizationTicket
    {
        public bool IsAuthenticated => true;

        public string KeyIdentifier => null;

        public string SessionIdentifier => null;

        public string UserName => "supervisor";

        public string AuthenticationMethod => "SupervisorTicket";
    }
}
