using BRIVOTEC.Security.Data;
using Serialization.BER;
using System;
using System.Linq;

namespace BRIVOTEC.Security
{
    public static class CubeNetSignatureFormatter
    {
        /// <summary>
        /// produces the bytes which are to be encrypted, signed or validated in the context of certificate.
        /// </summary>
        public static byte[] EncodeCertificateTBS(byte[] encodedkey, string networkname, CertificateDisposition disposition, DateTime timesigned, string contingent)
        {
            // Only the inner components of the key are copied. Two encodings with the same
            // components therefore produce the same to-be-signed bytes.
            var k = BERNode.Parse(encodedkey);
            var ekTbs = BERNode.CreateSequence();

            ekTbs.Nodes.Add(BERNode.CreateUTF8String(networkname));
            // insert the key components (not the whole of the key) in the structure hashable.
            ekTbs.Nodes.Add(BERNode.CreateSequence(k.Nodes.ToArray()));

            // The context-specific tags 1, 2 and 3 are part of the signed bytes. Changing them or
            // their order invalidates every existing signature.
            ekTbs.Nodes.Add(BERNode.CreateContextSpecific(
              1, BERNode.CreateSignedInteger((long)disposition)));

            // Ticks keep the full 100-nanosecond precision, so the time must round-trip exactly
            // for verification to succeed.
            ekTbs.Nodes.Add(BERNode.CreateContextSpecific(
              2, BERNode.CreateSignedInteger(timesigned.Ticks)));

            if (contingent != null)
                ekTbs.Nodes.Add(BERNode.CreateContextSpecific(
                  3, BERNode.CreateUTF8String(contingent)));

            return ekTbs.GetOuterBytes();
        }
    }
}
