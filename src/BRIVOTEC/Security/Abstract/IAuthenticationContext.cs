using System;


namespace BRIVOTEC.Security.Abstract
{
    /// <summary>
    /// Abstract interface to an authentication context
    /// </summary>
    public interface IAuthenticationContext
    {
        /// <summary>
        /// Check this before deriving a session key; when it stays false, Error may give the
        /// reason.
        /// </summary>
        bool IsAuthenticated { get; }
        Exception Error { get; }
        byte[] Transact(byte[] message);
        /// <summary>
        /// The optional tweak lets one authenticated context yield more than one session key.
        /// </summary>
        byte[] DeriveSessionKey(byte[] tweak = null);
    }
}
