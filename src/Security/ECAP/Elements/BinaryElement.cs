/*
 * Abstract element holding one byte array, RawData, as BER field 1.
 */
using Serialization;

namespace Security.ECAP.Elements
{
    public abstract class BinaryElement : Element
    {
        [BERSerialization(1)]
        public byte[] RawData;
    }
}
