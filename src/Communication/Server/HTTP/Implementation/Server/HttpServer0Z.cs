/*
 * Abstract server layer that adds nothing to HttpServer07Security. Its protected constructor only
 * chains to the base constructors.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Common;
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP.Implementation.Server {
    /// <summary>
    /// garbage bin for next round
    /// </summary>
    public abstract class HttpServer0Z : HttpServer07Security {
        protected HttpServer0Z() {
            // base
        }
    }

} // Communication.Server.HTTP.Implementation.Server
