/*
 * Pending state held while the server builds the Ticket message.
 */
namespace Security.ECAP.States
{
    class ServerTicketPrepare : Pending
    {
    }
}
