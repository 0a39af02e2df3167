/*
 * Checks a password credential against a configured password by comparing SHA-256 digests. The
 * constructor hashes the UTF-8 bytes of the expected password once. AcceptCredential hashes the
 * password obtained from the credential's key handle and compares the two byte arrays.
 */
using Common;
using Security.Interfaces;
using Security.Interfaces.Authentication;
using System;

namespace Security.Methods.Passwords
{
    internal class PlainTextPasswordValidator : IAuthenticationCredentialValidator
    {
        private byte[] _check;

        public PlainTextPasswordValidator(string password)
        {
            _check = password.ToUTF8().ToSHA256();
        }

        public bool AcceptCredential(object credential)
        {
            var c = ConvertToPasswordKeyHandle(credential).GetPassword().ToSHA256();

            return new ByteArrayComparer().Equals(_check, c);
        }

        private IPasswordKeyHandle ConvertToPasswordKeyHandle(object credential)
        {
            if (credential is IPasswordKeyHandle)
                return (IPasswordKeyHandle)credential;

            // Any credential that is not a password key handle, including null, throws instead of
            // returning false.
            throw new ArgumentException("[PlainTextPasswordValidator] unable to accept ["+credential+"].");
        }
    }
}
