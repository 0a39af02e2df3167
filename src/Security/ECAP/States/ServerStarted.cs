/*
 * AcceptSecret state that lets CalculateSharedSecret run with R2 before R1.
 */
namespace Security.ECAP.States
{
    class ServerStarted : ProtocolState, AcceptSecret, AcceptValidation
    {
    }
}
