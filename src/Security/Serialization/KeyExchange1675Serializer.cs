/*
 * Packs the three buffers of a KeyEncryptionCryptogramInformation into a byte array and back. The
 * layout is a variable-length type identifier, a syntax version integer, and then C1, C2 and Q,
 * each written through WriteVarBuffer. Deserialize rejects input whose leading type is not
 * KeyCryptogram1675 with an ArgumentException before reading any other field.
 */
using Serialization.BER;
using Common;

using System;
using System.IO;

namespace Security.Serialization
{
    public class KeyExchange1675Serializer
    {
        public byte[] Serialize(KeyEncryptionCryptogramInformation argument)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                stream.WriteVarInteger((int)SecuritySerializationIdentifier.KeyCryptogram1675); // Cryptogram Type (Key Encryption: 35)
                stream.WriteVarInteger(0x0007); // cryptogram syntax version.
                // The buffers must be written in the order C1, C2, Q, which is the order
                // Deserialize reads them back.
                stream.WriteVarBuffer(argument.C1);
                stream.WriteVarBuffer(argument.C2);
                stream.WriteVarBuffer(argument.Q);

                return stream.ToArray();
            }
        }

        public KeyEncryptionCryptogramInformation Deserialize(byte[] data)
        {
            MemoryStream stream = new MemoryStream(data);
            int type = (int)stream.ReadVarInteger();   // Cryptogram Type (Key Encryption: 35)
            if((int)SecuritySerializationIdentifier.KeyCryptogram1675 != type)
                throw new ArgumentException("[KeyExchange1675Serializer] cryptogram syntax mismatch.");

            var arg = new KeyEncryptionCryptogramInformation();

            int version = (int)stream.ReadVarInteger();   // cryptogram syntax version.
            arg.C1 = stream.ReadVarBuffer();
            arg.C2 = stream.ReadVarBuffer();
            arg.Q = stream.ReadVarBuffer();

            return arg;
        }
    }
}
