/*
 * Element carrying a qualified name. The server stores it only when EnableNameRequested is set and
 * throws otherwise.
 */
using Security.Serialization;
using Serialization;

namespace Security.ECAP.Elements
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.NameRequestedElement)]
    class NameRequestedElement : Element
    {
        /// <summary>
        ///   Requested common-name for enrolment.
        /// </summary>
        [BERSerialization(1)]
        public string QualifiedName;
    }
}
