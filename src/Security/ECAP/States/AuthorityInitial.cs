/*
 * Initial state, so ECAProtocol01State accepts it as a starting state.
 */
namespace Security.ECAP.States
{
    class AuthorityInitial : Initial
    {
    }
}
