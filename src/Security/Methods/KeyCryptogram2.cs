/*
 * Wraps one secret key as a cryptogram for a recipient and unwraps such cryptograms back into a
 * key. A private state decides which calls work: initial after construction, ready once a secret
 * exists, and import while an import runs. Exporting, or reading Secret, from the initial state
 * first creates a fresh ephemeral secret. Importing is allowed only from the initial state. The
 * cryptogram holds an identifier, a version, then the secret ID, ephemeral and key check value
 * buffers, written and read in that same order.
 */
using Common;
using Security.Diagnostics;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Principals;
using Security.Principals;
using System;
using System.IO;
using System.Linq;

namespace Security.Methods
{
    internal class KeyCryptogram2 : IEncryptionKeyHandle
    {
        readonly IServiceProvider _sp;
        /// <summary>
        /// Moves from initial to ready on export or on reading Secret, and from initial through
        /// import to ready on a successful import. A failed key check leaves it at import.
        /// </summary>
        State _state;
        Key _secret;
        enum State { initial, ready, import }

        public Key Secret { get { return GetSecret(); } }

        public KeyCryptogram2(IServiceProvider sp)
        {
            _sp = sp ?? throw new ArgumentNullException();
            _state = State.initial;
        }

        public override string ToString()
        {
            return "KC2(" + _state.ToString() + ", " + _secret?.ID.To7String() + ")";
        }

        [System.Diagnostics.Conditional("VERBOSE")]
        private void Trace(string message)
        {
            Log.Debug("[{0,-30}] {1}", this, message);
        }

        public byte[] ExportCryptogram(Key recipient)
        {
            // From initial this creates the secret first; from ready it wraps the existing secret
            // again, so repeated exports carry the same key.
            ValidateExport();
            IPrincipalEncryption iencryption = _sp.GetService<IPrincipalEncryption>();

            using (MemoryStream wire = new MemoryStream())
            {
                byte[] secretid, ephemeral, kcv;
                kcv = iencryption.CreateKeyCryptogram(_secret, recipient, out secretid, out ephemeral);
                wire.WriteVarInteger((int)SecuritySerializationIdentifier.KeyCryptogram1675);
                // Version written after the identifier; ImportCryptogram reads it so that the
                // three buffers after it line up.
                wire.WriteVarInteger(7);
                wire.WriteVarBuffer(secretid);
                wire.WriteVarBuffer(ephemeral);
                wire.WriteVarBuffer(kcv);
                return wire.ToArray();
            }
        }

        public Key ImportCryptogram(byte[] data)
        {
            if (_state != State.initial)
                throw new InvalidOperationException("E2250-13: invalid cryptogram state.");

            // Set before parsing, so any later failure leaves the object in import. Secret then
            // throws E2250-14, and another import throws E2250-13.
            SetState(State.import);
            MemoryStream memory = new MemoryStream(data);

            if (memory.ReadVarInteger() != (int)SecuritySerializationIdentifier.KeyCryptogram1675)
                throw new ArgumentException("E2250-12: cryptogram syntax mismatch.");

            Int64 version = memory.ReadVarInteger();
            IPrincipalEncryption iencrypt = _sp.GetService<IPrincipalEncryption>();
            byte[] secretid = memory.ReadVarBuffer();
            byte[] ephemeral = memory.ReadVarBuffer();
            byte[] kcv2 = memory.ReadVarBuffer(), kcv1, keydata;
            Key secret = iencrypt.DecryptEncryptionContextSecret(secretid, ephemeral, out kcv1, out keydata);

            // The check value carried in the cryptogram must match the one produced while
            // decrypting; otherwise the decrypted secret is discarded and this throws.
            if (new ByteArrayComparer().Equals(kcv2, kcv1) == false)
                throw new CryptogramException("E2250-11: cryptogram key check error [" + _sp?.ToString() + "].");

            _secret = secret;
            SetState(State.ready);
            return secret;
        }

        public byte[] GetSymmetricKey()
        {
            var isym = _sp.GetService<IKeyStoreSecret>();
            // Derives the session key from Secret with a fixed context label, so it also creates a
            // secret while the state is still initial.
            return isym.DeriveSessionKey(Secret, "--ecckey".ToUTF8());
        }

        private void ValidateExport()
        {
            switch (_state)
            {
                // Only the initial state needs work; ready and import fall through and leave the
                // current secret untouched.
                case State.initial: CreateNewSecret(); SetState(State.ready); break;
            }
        }

        private void CreateNewSecret()
        {
            switch (_state)
            {
                case State.initial:
                    var iset = _sp.GetService<IKeyStoreSecret>();
                    _secret = iset.CreateEphemeral();
                    SetState(State.ready);
                    break;
                default:
                    // Reached only outside the initial state; both callers invoke this method only
                    // from initial.
                    throw new InvalidOperationException();
            }
        }

        private void SetState(State snew)
        {
            if (_state != snew)
                _state = snew;
        }

        /// <summary>
        /// Creates the secret lazily from initial. An import that is still running or has failed
        /// leaves the state at import, and that throws E2250-14.
        /// </summary>
        private Key GetSecret()
        {
            switch (_state)
            {
                case State.initial: CreateNewSecret(); break;
            }

            if (_state != State.ready)
                throw new InvalidOperationException("E2250-14: encryption key secret is not available.");

            return _secret;
        }
    }
}
