/*
 * Turns a password into keys. GetSymmetricKey returns a digest computed once from the password in
 * the constructor. The two factory methods select a protection by kind and key it with bytes
 * derived from the password and a byte-array tweak, sized to that protection's KeyLength.
 */
using Common;
using Security.Interfaces;
using Security.Methods.Symmetric;
using Security.Protection;
using System;
using System.Text;

namespace Security.Methods.Passwords
{
    public class PlainTextPasswordDerivedKey : IEncryptionKeyData, IProtectionFactory
    {
        private byte[] _keymaterial;
        private string _password;

        public PlainTextPasswordDerivedKey(string password)
        {
            _password = password;
            _keymaterial = Common.StringExtensions.ToSHA256(password);
        }

        public byte[] GetSymmetricKey()
        {
            return _keymaterial;
        }

        public ISecurityProtocolProtection CreateProtocolProtection(object tweak, object kind)
        {
            ISecurityProtocolProtectionSetup result = ProtectionFactory.SelectProtocolProtection(kind);

            result.SetKey(DeriveKey(tweak, result.KeyLength));
            return result;
        }

        public ISecurityStreamProtection CreateStreamProtection(object tweak, object kind)
        {
            ISecurityStreamProtectionSetup result = ProtectionFactory.SelectStreamProtection(kind);

            result.SetKey(DeriveKey(tweak, result.KeyLength));
            return result;
        }

        private byte[] DeriveKey(object tweak, int keylength)
        {
            if (tweak == null)
            {
                // A null tweak is replaced by this fixed eight-byte value and a warning is logged,
                // so a given password then always derives the same key.
                tweak = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
                Log.Warning("[PlainTextPasswordDerivedKey] using default tweak.");
            }

            // A tweak that is not a byte array throws ArgumentException. A byte-array tweak yields
            // exactly keylength bytes from Rfc2898Service for this password and tweak.
            if (tweak is byte[])
                return new Rfc2898Service().DeriveBytes(_password, (byte[])tweak).GetBytes(keylength);
            else
                throw new ArgumentException();
        }
    }
}
