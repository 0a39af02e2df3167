/*
 * Derives straight from ProtocolState, so it is not Pending, Ready or Interactive.
 */
namespace Security.ECAP.States
{
    class Failure : ProtocolState
    {
    }
}
