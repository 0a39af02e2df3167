/*
 * Base for client-side proxies of key-store services. It keeps a terminal and a handle, stamps
 * every request it creates with that handle, and sends requests through the terminal, casting each
 * reply to ServiceResponse.
 */
using Security.Interfaces;

namespace Security.Serialization
{
    public abstract class KeyStoreServiceClientProxy
    {
        private readonly IRemotePrincipalTerminal _terminal;
        private readonly string _handle;

        public KeyStoreServiceClientProxy(IRemotePrincipalTerminal terminal, string handle)
        {
            _terminal = terminal;
            _handle = handle;
        }

        protected ServiceRequest CreateRequest(System.Type itf, string methodname)
        {
            return new ServiceRequest()
            {
                InterfaceType = itf,
                MethodName = methodname,
                Handle = _handle
            };
        }

        protected ServiceResponse Transact(ServiceRequest request)
        {
            // The cast throws InvalidCastException if the terminal returns anything other than a
            // ServiceResponse. A null result passes through as null.
            return (ServiceResponse)_terminal.Transact(request);
        }
    }
}
