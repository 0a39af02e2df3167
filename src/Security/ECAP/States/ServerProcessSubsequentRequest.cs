/*
 * AcceptValidation state held while the server handles a later Request.
 */
namespace Security.ECAP.States
{
    class ServerProcessSubsequentRequest : Pending, AcceptValidation
    {
    }
}
