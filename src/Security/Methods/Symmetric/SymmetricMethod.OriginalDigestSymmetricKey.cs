/*
 * Derives a symmetric key and a fixed IV from one byte array by hashing it with two different
 * tweak labels. Key and IV therefore differ from each other, but repeat for equal input; a null
 * input throws.
 */
using Common;
using Security.Interfaces;
using System;
using System.Security.Cryptography;

namespace Security.Methods.Symmetric
{
    public class OriginalDigestSymmetricKey : StaticSymmetricKey, ISymmetricKeyStaticIV, ISymmetricKeyWithNoIVATAG
    {
        private readonly byte[] _d;
        private readonly byte[] _iv;

        public OriginalDigestSymmetricKey(byte[] d)
        {
            _d = d ?? throw new ArgumentNullException();
            _keymat = SymmetricKeyDerivation.DeriveKeyFromBytes(_d, "encryption");
            _iv = SymmetricKeyDerivation.DeriveKeyFromBytes(_d, "initialization");
        }

        public override string ToString()
        {
            return GetType().Name + "(" + _d.To7String() + ")";
        }

        public void GetIV(byte[] iv)
        {
            // The derived IV is a 32-byte SHA-256 value. A 16-byte buffer receives its first 16
            // bytes, and any buffer longer than 32 bytes throws.
            if (_iv.Length < iv.Length)
                throw new ArgumentException("E2466-09: insufficient IV bytes.");

            Array.Copy(_iv, 0, iv, 0, iv.Length);
        }
    }
}
