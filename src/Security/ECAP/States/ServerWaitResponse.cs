/*
 * State set after the Challenge is sent; it accepts a first Request or the Response.
 */
namespace Security.ECAP.States
{
    class ServerWaitResponse : Pending
    {
    }
}
