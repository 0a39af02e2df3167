/*
 * Element whose ID the server copies into ServiceIdentification; if a Response holds several, the
 * last one wins.
 */
using Security.Serialization;
using Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.ServiceIdentificationElement)]
    class ServiceIdentificationElement : Element
    {
        /// <summary>
        ///   Service-identification instance (FQN).
        /// </summary>
        [BERSerialization(1)]
        public string ID;
    }
}
