/*
 * Binds the protocol to key-store services from the service provider: creating ephemeral keys,
 * loading peer public keys, computing the shared secret and building message protection. Each key
 * it creates or loads, including the secret, is recorded in a discard list, and those keys are
 * deleted from the store on Dispose. Protection is built lazily from Secret, ProtectionSelector
 * and Tweak, so the secret has to be computed before Protection is first read.
 */
using Common;
using Security.Diagnostics;
using Security.ECAP.Elements;
using Security.ECAP.States;
using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.ECAP.Implementation
{
    abstract class ECAProtocol04KeyStore : ECAProtocol03Protection
    {
        private readonly Lazy<IKeyStore> _store;
        private readonly Lazy<ISecurityProtocolProtection> _protection;
        private readonly List<Key> _tobediscarded;

        protected IKeyStore Store => _store.Value;

        /// <summary>
        /// Unlike Store, these two services are resolved from SP on every access rather than
        /// cached.
        /// </summary>
        protected IKeyStoreSecret KeyStoreSecret => SP.GetService<IKeyStoreSecret>();

        protected IKeyStoreLoad KeyStoreLoad => SP.GetService<IKeyStoreLoad>();

        protected override ISecurityProtocolProtection Protection => _protection.Value;

        protected ECAProtocol04KeyStore(ProtocolState initialstate)
            : base(initialstate)
        {
            _store = new Lazy<IKeyStore>(() => SP.GetService<IKeyStore>());
            _protection = new Lazy<ISecurityProtocolProtection>(CreateProtection);
            _tobediscarded = new List<Key>();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Key[] keys;
            // Taking a snapshot and clearing the list under the lock means a second Dispose finds
            // nothing to delete.
            lock (_tobediscarded)
            {
                keys = _tobediscarded.ToArray();
                _tobediscarded.Clear();
            }
            // An ObjectDisposedException stops deletion at the failing key and is only logged, so
            // the keys after it stay in the store; other exceptions propagate.
            try
            {
                foreach (var k in keys)
                    KeyStoreLoad.Delete(k);
            }
            catch (ObjectDisposedException)
            {
                Log.Forward($"R3561-07: ECAP protocol [{this}] could not discard all security keys.");
            }
        }

        /// <summary>
        /// Returns the same key so that creating and recording a key fit in one expression.
        /// </summary>
        protected Key CaptureToDiscard(Key key)
        {
            lock (_tobediscarded)
            {
                _tobediscarded.Add(key);
            }
            return key;
        }

        protected Key CreateEphemeral()
        {
            Trace($"create emphemeral ...");
            return CaptureToDiscard(KeyStoreSecret.CreateEphemeral());
        }

        protected Key LoadKey(PublicKeyElement e)
        {
            Trace($"load key ...");
            return CaptureToDiscard(KeyStoreLoad.LoadKey(e.RawData));
        }

        protected void CalculateSharedSecret()
        {
            if (State is AcceptSecret)
            {
                Key secret;
                // The argument order depends on the role: ServerStarted and
                // AuthorityProcessFirstRequest pass R2 first, ClientStarted passes R1 first, and
                // any other AcceptSecret state throws.
                if (State is ServerStarted || State is AuthorityProcessFirstRequest)
                {
                    secret = KeyStoreSecret.CalculateSecret(R2, R1);
                }
                else if (State is ClientStarted)
                {
                    secret = KeyStoreSecret.CalculateSecret(R1, R2);
                }
                else
                {
                    throw new InvalidOperationException($"R3224-20: ECAP was unable to calculate secret in state [{State}].");
                }
                Trace($"secret {secret.ID.ToBase32()} computed.");
                Secret = CaptureToDiscard(secret);
            }
            else
            {
                throw new InvalidOperationException($"E3231-14: ECAP state [{State}] does not allow shared-secret computation.");
            }
        }

        private ISecurityProtocolProtection CreateProtection()
        {
            // Runs once, on the first access of Protection, using whatever Secret,
            // ProtectionSelector and Tweak hold at that moment.
            return new ProtectionFactory(SP).CreateProtocolProtection(Secret, ProtectionSelector, Tweak);
        }
    }
}
