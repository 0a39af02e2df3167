/*
 * State set after a Status is sent; the next Request goes to ProcessNextRequest.
 */
namespace Security.ECAP.States
{
    class ServerWaitRequest : Pending
    {
    }
}
