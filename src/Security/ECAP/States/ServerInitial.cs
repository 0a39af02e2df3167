/*
 * Starting state of ECAProtocolServer, in which only a Commitment is handled.
 */
namespace Security.ECAP.States
{
    class ServerInitial : Initial
    {
    }
}
