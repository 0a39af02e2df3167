/*
 * Holds the three byte buffers that KeyExchange1675Serializer writes and reads.
 */
using Common;


namespace Security.Serialization
{
    public class KeyEncryptionCryptogramInformation
    {
        public byte[] C1;

        public byte[] C2;

        public byte[] Q;
    }
}
