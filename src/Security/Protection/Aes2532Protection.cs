using Common;

using System;
using System.Security.Cryptography;
using System.IO;

using Security.Exceptions;
using Security.Interfaces;

namespace Security.Protection
{
    /// <summary>
    /// Provides implementation of protection with AES in CBC mode and an HMAC-SHA256 authentication tag.
    /// See the documentation of: <see cref="Security.Protection.ProtectionBase"/>
    /// </summary>
    [ObjectFactory(10)]
    public class Aes2532Protection : ProtectionBase, IProtocolProtection, ISecurityProtocolProtectionSetup, ISecurityProtocolProtection, ISecuritySetup, ISecurityProperties, ISecurityProtocolInitialization
    {
        readonly Aes _aes;
        private byte[] _key;
        private byte[] _nextiv;

        /// <summary>
        /// Create an instance of <see cref="Aes2532Protection"/>
        /// </summary>
        public Aes2532Protection()
        {
            _aes = Aes.Create();
            _aes.Mode = CipherMode.CBC;
            _aes.Padding = PaddingMode.PKCS7;
        }

        /// <summary>
        /// Provides the length in bytes of the key in use.
        /// </summary>
        public override int KeyLength
        {
            // KeySize is in bits, and shifting right by 3 divides by 8. For example, 256 bits
            // gives 32 bytes.
            get { return _aes.KeySize >> 3; }
        }

        /// <summary>
        /// Provides the length in bytes of the block in use.
        /// </summary>
        public override int BlockSize
        {
            get { return _aes.BlockSize >> 3; }
        }

        /// <summary>
        /// Provides the length in bytes of the authentication tag.
        /// </summary>
        public int TagSize
        {
            // The tag is the HMAC-SHA256 output cut to one AES block, so only the first 16 of its
            // 32 bytes are appended and checked.
            get { return BlockSize; }
        }

        /// <summary>
        /// Setup the key encapsulated in 'object' parameter.
        /// <seealso cref="Security.Interfaces.ISecurityProtocolProtectionSetup.SetKey(object)"/>
        /// </summary>
        /// <param name="key"></param>
        public void SetKey(object key)
        {
            byte[] k = GetKeyFromArgument(key);
            // Only the first 16 bytes are kept, and those same bytes key both AES and the HMAC.
            if (k.Length > 16)
            {
                k = k.Extract(0, 16);
            }

            _key = k;
        }
        /// <summary>
        /// Setup the IV.
        /// <seealso cref="Security.Interfaces.ISecurityProtocolProtectionSetup.SetIV(byte[])"/>
        /// </summary>
        /// <param name="iv"></param>
        public void SetIV(byte[] iv)
        {
            // The IV set here is used by the next Protect call only. A null IV makes Protect draw
            // a random one.
            _nextiv = iv;
        }

        /// <summary>
        /// Encipher a Block.
        /// </summary>
        /// <param name="counter">The vector to encipher.</param>
        /// <returns>The enciphered output.</returns>
        public byte[] EncryptBlock(byte[] counter)
        {
            if (counter.Length < BlockSize)
                throw new ArgumentException("E2533-03: block size mismatch.");
            byte[] result = new byte[BlockSize];
            // Encrypting a single block under a zero IV gives the plain block cipher output for
            // it. Only the first BlockSize bytes of a longer input are used.
            using (var encryptor = _aes.CreateEncryptor(_key, new byte[BlockSize]))
            {
               encryptor.TransformBlock(counter, 0, BlockSize, result, 0);
            }
            return result;
        }

        /// <summary>
        /// Protect a block of memory.
        /// <seealso cref="Security.Interfaces.ISecurityProtocolProtection.Protect(byte[])"/>
        /// </summary>
        /// <param name="plain">The memory block to pretect.</param>
        /// <returns>The ciphered output.</returns>
        public byte[] Protect(byte[] plain)
        {
            byte[] result;
            // Output layout is IV, ciphertext, tag. For example, 20 plain bytes pad to 32 and give
            // 16 + 32 + 16 = 64 bytes.
            _nextiv = _nextiv ?? GenerateRandomIV();
            using (MemoryStream ms = new MemoryStream())
            using(var aes = _aes.CreateEncryptor(_key, _nextiv))
            using (var hmac = new HMACSHA256(_key))
            {
                ms.Write(_nextiv);
                ms.Write(aes.TransformFinalBlock(plain, 0, plain.Length));
                // Rewinding makes the HMAC cover both the IV and the ciphertext. Reading to the
                // end leaves the position there, so the tag is appended after them.
                ms.Position = 0;
                byte[] ctag = hmac.ComputeHash(ms);
                ms.Write(ctag, 0, TagSize);
                result = ms.ToArray();
            }
            // Clearing the IV means the next call uses a fresh random IV unless SetIV is called
            // again.
            _nextiv = null;
            return result;
        }

        /// <summary>
        /// Restore a block of memory which has been previously protected.
        /// <seealso cref="Security.Interfaces.ISecurityProtocolProtection.UnProtect(byte[])"/>
        /// </summary>
        /// <param name="enciphered">The ciphered block.</param>
        /// <returns>The restored memory block.</returns>
        /// <exception cref="Security.Exceptions.ProtectionException">E2533-04: A2532 authentication tag error.</exception>
        public byte[] UnProtect(byte[] enciphered)
        {
            byte[] result;
            var biv = enciphered.Extract(0, BlockSize);
            using (var aes = _aes.CreateDecryptor(_key, biv))
            using (var hmac = new HMACSHA256(_key))
            {
                // The tag is checked before decryption, so an altered buffer is rejected before
                // padding removal runs.
                byte[] ctag = hmac.ComputeHash(enciphered, 0, enciphered.Length - TagSize);
                ValidateTag(enciphered, ctag);
                // The ciphertext lies between the leading IV block and the trailing tag.
                result = aes.TransformFinalBlock(enciphered, BlockSize, (enciphered.Length - BlockSize) - TagSize);
            }
            return result;
        }

        private void ValidateTag(byte[] buffer, byte[] ctag)
        {
            int offset, i;
            bool identical = true;
            int diff = 0;

            offset = buffer.Length - TagSize;
            for (i = 0; i < TagSize; ++i)
            {
                // OR-ing the byte differences visits every tag byte with no early exit, so timing
                // does not depend on where a mismatch sits.
                diff |= buffer[offset + i] ^ ctag[i];
            }
            identical = diff == 0;
            if (!identical)
                throw new ProtectionException("E2533-04: A2532 authentication tag error.");
        }
    }
}
