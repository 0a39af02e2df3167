using System;

namespace Security.Interfaces {
    /// <summary>
    /// Object that allows for a callback when delegation is encountered in a Negotiate().
    /// </summary>
    public interface IDelegationCallback {

        /// <summary>
        /// Defines the callback to ascertain the original identity in case delegation occurs
        /// </summary>
        /// <param name="parameters">Descriminator for this request</param>
        /// <returns>Object that is the principal for the original identity</returns>

        ISecurityPrincipal GetOriginalIdentity(DelegationValidationParameters parameters);
    }
}
