/*
 * Adapts an ECDsa key to the algorithm driver interface. Signing and verification hash the content
 * with SHA-256, while encryption and decryption always throw NotSupportedException, since ECDSA
 * only signs.
 */
using BRIVOTEC.Security.Abstract;
using System;
using System.Security.Cryptography;

namespace BRIVOTEC.Security.Drivers;

internal class ECDsaDriver : IAlgorithmDriver
{
    public Byte[] Decrypt(Object key, Byte[] content)
    {
        throw new NotSupportedException("E5198-20: ECDSA does not support decryption.");
    }

    public Byte[] Encrypt(Object key, Byte[] content)
    {
        throw new NotSupportedException("E5198-20: ECDSA does not support encryption.");
    }

    /// <summary>
    /// The key object is cast to ECDsa, so any other type throws InvalidCastException.
    /// </summary>
    public Byte[] Sign(Object key, Byte[] content)
    {
        return ((ECDsa)key).SignData(content, HashAlgorithmName.SHA256);
    }

    public Boolean Verify(Object key, Byte[] content, Byte[] signature)
    {
        return ((ECDsa)key).VerifyData(content, signature, HashAlgorithmName.SHA256);
    }
}
