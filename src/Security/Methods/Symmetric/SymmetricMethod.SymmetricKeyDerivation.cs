/*
 * Hashes the header, the input bytes and a tweak label, separated by dashes, into a 32-byte
 * SHA-256 key.
 */
using Common;
using System.IO;
using System.Security.Cryptography;

namespace Security.Methods.Symmetric
{
    class SymmetricKeyDerivation
    {
        public const string Header = "-----V5G7X7ECYILPU3JQDJUDNP2NZCUCWSWV--";

        public static byte[] DeriveKeyFromBytes(byte[] bytes, string tweak)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(Header.ToUTF8());
                ms.Write(bytes);
                ms.Write("--".ToUTF8());
                ms.Write(tweak.ToUTF8());
                ms.Write("--".ToUTF8());
                // ComputeHash reads from the current stream position, so without this rewind it
                // would hash an empty stream.
                ms.Position = 0;

                return SHA256.Create().ComputeHash(ms);
            }
        }
    }
}
