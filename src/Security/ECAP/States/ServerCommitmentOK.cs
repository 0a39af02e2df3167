/*
 * Derives directly from ProtocolState; the server holds it while it builds the Challenge.
 */
namespace Security.ECAP.States
{
    class ServerCommitmentOK : ProtocolState
    {
    }
}
