/*
 * Closes the layer chain by passing the required Initial state through to the base.
 */
namespace Security.ECAP.Implementation
{
    abstract class ECAProtocol0Z : ECAProtocol04KeyStore
    {
        protected ECAProtocol0Z(ProtocolState initialstate)
            : base(initialstate)
        {
        }
    }
}
