/*
 * Attribute that hands a SecuritySerializationIdentifier to the BER serialization attribute as its
 * integer value.
 */
using Security;
using Serialization;
using Serialization.BER;

namespace Security.Serialization
{
    public class BERProtocolSerializationAttribute : BERSerializationAttribute
    {
        public BERProtocolSerializationAttribute(SecuritySerializationIdentifier id) : base((int)id)
        {
            
        }
    }
}
