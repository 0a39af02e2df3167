/*
 * Maps security method objects to algorithm object identifiers and to the .NET pieces used for
 * signing. ConvertToAlgorithmIdentifier wraps the GetAlgorithmIdentifier lookup in a BER node,
 * while the formatter and hash-name methods do their own type tests. Each method throws for a
 * method type it does not handle.
 */
using Security.Methods.Asymmetric;
using Security.Methods.Signature;
using Security.X500;
using Serialization.BER;
using System;
using System.Security.Cryptography;

namespace Security.Converters
{
    internal class AlgorithmConverter
    {
        public static ObjectIdentifier GetAlgorithmIdentifier(SecurityMethod method)
        {
            // The type tests run top to bottom, so the first one that matches decides the
            // identifier.
            if (method is RSAMethod)
                return ObjectIdentifiers.RSA;
            if (method is RSASHA1SignatureMethod)
                return ObjectIdentifiers.SHA1RSA;
            if (method is RSASHA256SignatureMethod)
                return ObjectIdentifiers.SHA256RSA;
            if (method is ECDSAMethod)
                return ObjectIdentifiers.EC;

            // A null method fails every is-test above, so it reaches this ArgumentException rather
            // than the NotSupportedException below.
            if (method == null)
                throw new ArgumentException("E4378-18: security method required.");

            throw new NotSupportedException("E4378-17: security method [" + method?.ToString() + "] was unsupported.");
        }

        /// <summary>
        /// Builds a two-element sequence holding the object identifier, followed by an explicit
        /// NULL parameters node.
        /// </summary>
        public BERNode ConvertToAlgorithmIdentifier(SecurityMethod method)
            => BERNode.CreateSequence(new BERNode[]
               {
                   BERNode.CreateObjectIdentifier(GetAlgorithmIdentifier(method)),
                   new BERNode(UniversalTags.NULL)
               });

        public AsymmetricSignatureFormatter ConvertToSignatureFormatter(SecurityMethod method)
        {
            if (method is RSASignatureMethod)
                return new RSAPKCS1SignatureFormatter();

            throw new NotImplementedException("E4518-06: security method [" + method?.ToString() + "] was not accepted.");
        }

        public string ConvertToHashAlgorithmName(SecurityMethod method)
        {
            if (method is RSASHA1SignatureMethod)
                return "SHA1";
            if (method is RSASHA256SignatureMethod)
                return "SHA256";

            throw new NotImplementedException();
        }
    }
}
