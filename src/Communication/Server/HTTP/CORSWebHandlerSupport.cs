using System;
using System.Web;
using Communication.Interfaces;
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP
{
    internal class CORSWebHandlerSupport : ICORSWebHandlerSupport
    {
        public void SetCORSResponseHeaders(object session, object context)
        {
            bool erase = true;
            var ctx = (HttpContextBase) context;
            var req = ctx.Request;
            var rsp = ctx.Response;
            var source = ctx.Request.Url;
        
            if(Uri.TryCreate(req.Headers["origin"], UriKind.Absolute, out Uri origin))
            {   // The browser is on-line and wants us to handle CORS requests.
                if(origin.IsBaseOf(source))
                {   // If source is included in origin we should not
                    // set same origin headers.
                    // --
                    erase = false;
                }
                else
                {
                    rsp.Headers.Add("Access-Control-Allow-Origin",origin.GetLeftPart(UriPartial.Authority));
                }
            }
            else
            {
                erase = false;
            }
            if(erase)
            {   // Allow cookies in cross-origin situation, but only for an origin
                // on the server's own host; a foreign origin gets no credentials.
                // If cookies are not accepted overriding may not work as
                // desired.
                // Cors https://stackoverflow.com/a/48185010
                if(string.Equals(origin.Host,source.Host,StringComparison.OrdinalIgnoreCase))
                {
                    rsp.Headers.Add("Access-Control-Allow-Credentials","true");
                }
                // https://stackoverflow.com/questions/1653135/when-do-browsers-send-a-preflight-request
                rsp.Headers.Add("Access-Control-Allow-Methods","GET, POST");                        
                rsp.Headers.Add("Access-Control-Allow-Headers","Content-Type");
            }
        }
    }
}
