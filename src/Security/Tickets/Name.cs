/*
 * Declares four kinds of authenticated name that add no members to AuthenticatedName; each carries
 * its own BER serialization identifier, so a name keeps its type through serialization.
 */
using Security.Serialization;

namespace Security.Tickets
{
    /// <summary>
    /// Sealed, unlike the other three, so no further kind of name can derive from it.
    /// </summary>
    [BERProtocolSerialization(SecuritySerializationIdentifier.AnonymousName)]
    public sealed class AnonymousName : AuthenticatedName
    {
        public AnonymousName()
        {
        }
    }

    [BERProtocolSerialization(SecuritySerializationIdentifier.AuthenticatedAnonymousName)]
    public class AuthenticatedAnonymousName : AuthenticatedName
    {
        public AuthenticatedAnonymousName()
        {
        }
    }

    [BERProtocolSerialization(SecuritySerializationIdentifier.AuthenticatedTrustedName)]
    public class AuthenticatedTrustedName : AuthenticatedName
    {
        public AuthenticatedTrustedName()
        {
        }
    }

    [BERProtocolSerialization(SecuritySerializationIdentifier.GroupMembership)]
    public class GroupMembership : AuthenticatedName
    {
        public GroupMembership()
        {
        }
    }
}
