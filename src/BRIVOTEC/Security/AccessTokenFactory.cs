using System;
using Common;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// Class for creating an access token structure in response to 
    /// access-requests to resource hosts pursuant to the OAUTH2 -23 standard.
    /// </summary>    
    public static class AccessTokenFactory
    {
        #region Static members

        /// <summary>
        /// Creates an opaque access-token.
        /// </summary>
        /// <param name="ticket">Authentication token.</param>
        /// <returns>Access token.</returns>
        public static AccessTokenInfo CreateAccessToken(IContingentAccessTicket ticket)
        {
            return new AccessTokenInfo()
            {
                // default implementation
                AccessToken = CreateNonce(),
                CreationTime = UniqueTimeSource.GetUniqueTime(),

                // requires tls  
                TTL = 9999
            };
        }

        /// <summary>
        /// Creates a random number.
        /// </summary>
        /// <param name="numberofbytes">Number of random bytes.</param>
        /// <param name="clearmsb">Whether to clear the most significant bit of the first byte.</param>
        /// <returns>Random bytes.</returns>
        public static byte[] CreateNonce(int numberofbytes = 16, bool clearmsb = false)
        {
            // Zero bytes give an empty nonce; a negative count throws.
            byte[] nonce = new byte[numberofbytes];
            // initialize a random number generator
            using (System.Security.Cryptography.RNGCryptoServiceProvider cryptorandom =
                new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                // use the generator to fill the client nonce
                cryptorandom.GetBytes(nonce);
            }

            // clear the msb for integers
            if (clearmsb)
            {
                // Clearing the top bit makes the bytes read as a non-negative big-endian signed
                // integer, for example 0xFF becomes 0x7F.
                nonce[0] = (byte)(nonce[0] & 0x7F);
            }
            return nonce;
        }

        #endregion
    }
}
