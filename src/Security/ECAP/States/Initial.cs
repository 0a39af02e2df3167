/*
 * Abstract base that ECAProtocol01State's constructor requires of every starting state.
 */
namespace Security.ECAP.States
{
    abstract class Initial : ProtocolState
    {
    }
}
