/*
 * Declares the signature method hierarchy: an internal abstract ECDSA base, a public abstract RSA
 * base, and concrete RSA classes for SHA-1 and SHA-256. None of these classes adds members of its
 * own. Each constructor only forwards to its base, so all behavior comes from SignatureMethod.
 */
using Security.Interfaces;
using Security.Interfaces.KeyStores;
using Serialization;
using Security.Diagnostics;
using Security.Exceptions;
using Security.Handles;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using _SC_ = System.Security.Cryptography;

namespace Security.Methods.Signature
{
    internal abstract class ECDSASignatureMethod : SignatureMethod
    {
        protected ECDSASignatureMethod() : base()
        { 
        }
    }

    public abstract class RSASignatureMethod : SignatureMethod
    {
        protected RSASignatureMethod() : base()
        {
        }
    }

    public class RSASHA1SignatureMethod : RSASignatureMethod
    {
        public RSASHA1SignatureMethod() : base()
        {
        }
    }

    public class RSASHA256SignatureMethod : RSASignatureMethod
    {
        public RSASHA256SignatureMethod() : base()
        {
        }
    }
}
