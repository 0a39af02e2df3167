/*
 * Holds a signer's user-name with optional common name and key identifier.
 */
using System;

namespace Security.Context
{
    public class SignerReference
    {
        public String? CommonName;
        public String UserName;
        public String? KeyIdentifier;
    }
}
