/*
 * Adapts an RSA key to the algorithm driver interface, using PKCS#1 v1.5 padding for both
 * encryption and SHA-256 signatures.
 */
using BRIVOTEC.Security.Abstract;
using System;
using System.Security.Cryptography;

namespace BRIVOTEC.Security.Drivers;

internal class RSADriver : IAlgorithmDriver
{
    /// <summary>
    /// The key object is cast to RSA, so any other type throws InvalidCastException; decryption and
    /// signing need a private key.
    /// </summary>
    public Byte[] Decrypt(Object key, Byte[] content)
    {
        return ((RSA)key).Decrypt(content, RSAEncryptionPadding.Pkcs1);
    }

    public Byte[] Encrypt(Object key, Byte[] content)
    {
        return ((RSA)key).Encrypt(content, RSAEncryptionPadding.Pkcs1); 
    }

    public Byte[] Sign(Object key, Byte[] content)
    {
        return ((RSA)key).SignData(content, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public Boolean Verify(Object key, Byte[] content, Byte[] signature)
    {
        return ((RSA)key).VerifyData(content, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
