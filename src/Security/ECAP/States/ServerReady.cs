/*
 * Final server state, set once the Ticket has been built.
 */
namespace Security.ECAP.States
{
    class ServerReady : Ready
    {
    }
}
