/*
 * Factory-created proxy that adds a forwarding route from a listener to a destination, with a
 * timeout.
 */
using Common;

namespace Communication.Interfaces 
{
    [ObjectFactory]
    public interface IFrontendProxy
    {
        void AddForwardingRoute(object listener, object destination, object protocol, double timeout, object identity);
    }
}
