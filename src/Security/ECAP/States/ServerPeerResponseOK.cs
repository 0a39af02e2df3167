/*
 * Pending state marked with AcceptValidation and NoItemsAfter.
 */
namespace Security.ECAP.States
{
    class ServerPeerResponseOK : Pending, AcceptValidation, NoItemsAfter
    {
    }
}
