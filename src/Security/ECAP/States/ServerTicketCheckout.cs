/*
 * Pending state held while the TicketCheckout callback decides whether to accept the peer.
 */
namespace Security.ECAP.States
{
    class ServerTicketCheckout : Pending
    {
    }
}
