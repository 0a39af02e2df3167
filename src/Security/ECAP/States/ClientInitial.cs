/*
 * Initial state, which ECAProtocol01State accepts as a valid starting state.
 */
namespace Security.ECAP.States
{
    class ClientInitial : Initial
    {
    }
}
