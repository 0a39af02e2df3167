/*
 * Pending state marked with AcceptValidation and NoItemsAfter.
 */
namespace Security.ECAP.States
{
    class ClientPeerChallengeOK : Pending, AcceptValidation, NoItemsAfter
    {
    }
}
