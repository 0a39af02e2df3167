/*
 * Carries the state of one authenticated session as public fields; Clone is shallow, so the copy
 * shares its arrays and referenced objects with the original.
 */
using Security.Interfaces;
using Security.Interfaces.Authentication;
using Security.Serialization;

namespace Security.Authentication
{
    public class AuthenticationSessionInfo
    {
        public bool IsAuthenticated;
        public byte[] AuthenticationIdentification;
        public object AuthenticationSession;

        public byte[] ChannelIdentification;
        public object LocalIdentity;
        public object RemoteIdentity;
        public IAuthenticationContext2 Context;
        public object Protection;

        public AuthenticationSessionInfo()
        {
        }

        public AuthenticationSessionInfo Clone() => (AuthenticationSessionInfo) MemberwiseClone();
    }
}
