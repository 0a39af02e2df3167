/*
 * Plain Pending state that carries no marker interfaces.
 */
namespace Security.ECAP.States
{
    class ClientChallengeProcessed : Pending
    {
    }
}
