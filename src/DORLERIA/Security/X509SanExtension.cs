using Common;
using Serialization.BER;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security
{
    /// <summary>
    /// Subject Alternative Name Extension (X.509) according to RFC 3280 / 5280:
    ///   4.2.1.6.  Subject Alternative Name
    ///     The subject alternative names extension allows additional identities to 
    ///     be bound to the subject of the certificate.
    /// </summary>
    internal class X509SanExtension : X509Extension
    {
        /// <summary>
        /// Initialize class instance from an opaque byte array. The option expects a previously imported certificate extension.
        /// </summary>
        public X509SanExtension(byte[] rawData) :
                    base("2.5.29.17", rawData, false)
        {
        }

        /// <summary>
        /// Initialize class instance from a set of names (e-mail, host or URI). The extension is set as non-critical.
        /// </summary>
        public X509SanExtension(params string[] names) :
                    base("2.5.29.17", Encode(names), false)
        {
        }

        private static byte[] Encode(string[] names)
        {
            var nodegroup = BERNode.CreateSequence();

            foreach (var name in names)
            {
                // Order matters: a string that is both a valid e-mail and host name is encoded as
                // rfc822Name [1]; only then dNSName [2], then uniformResourceIdentifier [6].
                if (NameValidation.ValidateEmailName(name))
                    nodegroup.Nodes.Add(BERNode.CreateIA5String(name, UniversalTags.CS1P));
                else if (NameValidation.ValidateHostName(name))
                    nodegroup.Nodes.Add(BERNode.CreateIA5String(name, UniversalTags.CS2P));
                else if (Uri.TryCreate(name, UriKind.Absolute, out Uri uri))
                    nodegroup.Nodes.Add(BERNode.CreateIA5String(name, new X690Tag(TagClass.CONTEXT, false, 6)));
                else
                    throw new NotSupportedException("E5151-06: name " + name.Quote() + " was not identified as the candidate of a generalized-name.");
            }
            // The result is a SEQUENCE of GeneralName entries; an empty name list gives an empty
            // sequence.
            return nodegroup.GetOuterBytes();
        }
    }
}
