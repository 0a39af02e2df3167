using System;
using System.Security.Cryptography.X509Certificates;

namespace Security.Context
{
    /// <summary>
    /// Static extension methods specific to key-signing context objects.
    /// </summary>
    public static class SecurityContextExtensions
    {
        /// <summary>
        /// Return a safe signer reference from the security context.
        /// </summary>
        /// <param name="security">principal security context.</param>
        /// <returns>signer reference.</returns>
        public static SignerReference GetSignerReference(this ISecurityContext security)
        {
            // A trusted name is copied as is and CommonName stays null; any other name must pass
            // QualifiedUserNameConverter.
            SignerReference result = new SignerReference();
            if (security.IsTrustedName)
            {
                result.UserName = security.UserName;
                result.KeyIdentifier = security.KeyIdentifier;  
            }
            else
            {
                // Throws ArgumentException when the untrusted name is not in "name/ID" form.
                result = QualifiedUserNameConverter.Parse(security.UserName);
            }
            return result;
        }

        /// <summary>
        /// Retrieve the user-name, or a default value from a security thread.
        /// </summary>
        /// <param name="security">current security thread.</param>
        /// <returns>user-name, or default value.</returns>
        public static String GetUserName(this ISecurityContext security)
        {
            // Works on a null context too, because this is an extension method; a null context or
            // a null name both give "anonymous".
            return security?.UserName ?? "anonymous";
        }

        /// <summary>
        /// Extract X.509 certificate associated with a security context.
        /// </summary>
        /// <param name="security">principal security context.</param>
        /// <param name="nothrow">return null on failure if nothrow.</param>
        /// <returns>X.509 certificate or, possibly, null.</returns>
        /// <exception cref="NotSupportedException">The X.509 certificate was not available.</exception>
        public static X509Certificate2? GetX509Certificate2(this ISecurityContext security, Boolean nothrow = false)
        {
            X509Certificate2? result;
            // A null context counts the same as a context without a certificate.
            if (security?.EndCertificate != null)
            {
                result = security.EndCertificate;
            }
            else if (nothrow)
            {
                // With nothrow set, the caller must handle a null result.
                result = null;
            }
            else
            {
                throw new NotSupportedException("E4536-04: X.509 certificate unavailable.");
            }
            return result;
        }
    }
}
