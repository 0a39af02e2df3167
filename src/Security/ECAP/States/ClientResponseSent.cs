/*
 * Plain Pending state, distinguished from others only by its type.
 */
namespace Security.ECAP.States
{
    class ClientResponseSent : Pending
    {
    }
}
