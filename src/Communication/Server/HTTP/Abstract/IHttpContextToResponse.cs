/*
 * Internal hook that starts sending a response from its context.
 */
using System.Web;

namespace Communication.Server.HTTP.Abstract
{
    interface IHttpContextToResponse
    {
        void InitiateSending();
    }
}
