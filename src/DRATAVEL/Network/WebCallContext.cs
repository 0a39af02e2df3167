using System;
using System.Web;

using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;

namespace DRATAVEL.Network
{
    /// <summary>
    /// Class `WebCallContext` represents the CUBE "server-side" function
    /// call-context (FCC) as invoked within the scope of a web address.
    /// </summary>
    public class WebCallContext
    {
        public object ExtraData { get; }
        public IWebDispatcher Dispatcher { get; }
        public HttpContextBase HttpContext { get; }
        public AsyncCallback Callback { get; }
        /// <summary>
        /// The only settable member, so authorization can be attached after construction.
        /// </summary>
        public IAuthorizationTicket Ticket { get; set; }

        /// <summary>
        /// Arguments are stored as given, with no null checks.
        /// </summary>
        public WebCallContext(HttpContextBase context, IWebDispatcher dispatcher, AsyncCallback cb, object extraData)
        {
            HttpContext = context;
            Dispatcher = dispatcher;
            ExtraData = extraData;
            Callback = cb;
        }
    }
}
