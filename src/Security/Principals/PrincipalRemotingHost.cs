using System;
using System.Linq;
using System.Text;


using Security.Serialization;
using Security.Interfaces;
using Security.Interfaces.Principals;

namespace Security.Principals
{
    /// <summary>
    /// Local implementation of an RPC handler for use in encapsulating service requests 
    /// for delegation in a Service Dispatcher system.
    /// </summary>
    public class PrincipalRemotingHost : IRemotePrincipalTerminal, IRemotePrincipalHost, IServiceProvider
    {
        /// <summary>
        /// The principal that supplies the certificate and every service this host does not
        /// implement itself.
        /// </summary>
        private ISecurityPrincipal _sp;

        /// <summary>
        /// Constructor for the RPC host.
        /// </summary>
        ///
        /// <remarks>
        /// Not the default zero-argument constructor because it need to initialize
        /// the local security principal first.
        /// </remarks>
        public PrincipalRemotingHost(ISecurityPrincipal principal)
        {
            this._sp = principal;
        }

        /// <summary>
        /// Transact with the service handler by sending a message.
        /// </summary>
        /// <param name="oreq">
        /// The request to the transaction service handler.
        /// </param>
        /// <returns>
        /// The response object returned from the service handler.
        /// </returns>
        public object Transact(object oreq)
        {
            // Only ServiceRequest messages are dispatched; any other object, including null, ends
            // in NotImplementedException.
            if (oreq is ServiceRequest)
            {
                ServiceRequest req = (ServiceRequest)oreq;
                // The stub is chosen by the request's interface type and finds its target through
                // this host's GetService.
                return KeyStoreServiceSerializerFactory.CreateStub(this, req.InterfaceType).Transact(req);
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// The requested name is returned unchanged, and certdata is always the principal's
        /// certificate bytes, whatever name is asked for.
        /// </summary>
        public string Open(string requestedname, out byte[] certdata)
        {
            certdata = _sp.Certificate.GetBytes();
            return requestedname;
        }

        public Object GetService(Type stype)
        {
            // The host answers for its own types first, so a request for any interface it
            // implements never reaches the principal.
            if (stype.IsAssignableFrom(this.GetType()))
                return this;
            else
                return _sp.GetService(stype);
        }
    }
}
