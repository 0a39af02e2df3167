/*
 * Supplies per-connection security: sequence numbers for replay checks, a wrapper that runs the
 * P5191 authentication handshake and exposes its result and session keys, and a protected stream.
 * The stream derives its encryption key and per-frame IVs from those session keys through
 * IAuthenticationProtocol.DeriveSessionKey. Also provides strictly increasing UTC timestamps and a
 * map from certificate key identifiers to X.509 certificates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common;
using BRIVOTEC.Converters;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using Security.P5191;

namespace BRIVOTEC.Security
{
    class MessageProtectionHelper : IMessageProtection
    {
        private object SyncRoot { get; } = new object();

        public MessageProtectionHelper()
        {
            // 64 bit are way enough to last a lifetime.
        }

        public long GenerateSequenceNumber()
        {
            lock (SyncRoot)
            {
                // The counter starts at zero, so the first number issued is 1.
                return ++_lastsnsent;
            }
        }

        public bool VerifySequenceNumber(long argument)
        {
            lock (SyncRoot)
            {
                // Incoming numbers must strictly increase but may skip values: after 5, an
                // incoming 7 is accepted, and a later 6 or 7 is then rejected without moving the
                // counter.
                if (argument <= _lastsnreceived)
                {
                    Common.Log.Warning("W5200-30: sequence mismatch ({0}, {1}).", argument, _lastsnreceived);
                    return false;
                }
                _lastsnreceived = argument;
                return true;
            }
        }

        private long _lastsnsent;
        private long _lastsnreceived;
    }

    /// <summary>
    /// Adapts a P5191 context to IAuthenticationProtocol. The local credential and the context are
    /// both built lazily on first use, and the remote credential is checked through the
    /// authentication manager during the handshake.
    /// </summary>
    class P5191CubeNetWrapper : IAuthenticationProtocol
    {
        private INetworkAdapter Adapter => AuthMgr.Adapter;

        public IAuthenticationManager AuthMgr { get; }

        private IP5191Context Context => _context.Value;

        public Exception Error { get; private set; }

        public int ID { get; }

        public bool IsCompleted => Context.IsCompleted;

        private bool IsResponder { get; }
        
        private IP5191Credential ProtocolCredential => _credential.Value;

        public string ProtocolIdentifier => "P5191";

        public NetworkAddress MyAddress { get; }

        public event EventHandler Completed;

        public X509Certificate2 RemoteCertificate => Context.RemoteCredential?.GetX509Certificate();

        public CubeNetCertificate RemoteCredential { get; private set; }

        public string UseCase { get; }

        public P5191CubeNetWrapper(IAuthenticationManager authmgr, bool responder, NetworkAddress address, string usecase)
        {
            this.ID = Common.ObjectNumberFactory.GetNextID();
            this.AuthMgr = authmgr ?? throw new ArgumentNullException();
            this.MyAddress = address ?? throw new ArgumentNullException();
            this.IsResponder = responder;
            this.UseCase = usecase;

            _context = new Lazy<IP5191Context>(ValidateContext);
            _credential = new Lazy<IP5191Credential>(ValidateCredential);
        }

        private bool Verbose => Common.ClassTrace.IsTraceEnabled(typeof(CubeAuthenticationVerboseTraceFlag));

        public override string ToString()
        {
            return this.GetType().Name + "(" + ID.ToString() + ")";
        }

        public void Trace(bool condition, Common.LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Common.Log
                    .Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        private IP5191Credential ValidateCredential()
        {
            // The local credential is a certificate for MyAddress, exported into P5191 form.
            CubeNetCertificate credential = NetworkAddressManager.CreateCertificate(MyAddress, false);
            return credential.ExportToP5191();
        }

        private IP5191Context ValidateContext()
        {
            IP5191Context ret = P5191Factory.CreateContext(ProtocolCredential, IsResponder);
            // Hooks the remote credential check into the handshake so the context consults the
            // authentication manager.
            ret.ValidateCredential = ValidateRemoteCredential;
            return ret;
        }

        private bool ValidateRemoteCredential(IP5191Credential credential)
        {
            CubeNetCertificate cred = null;
            try
            {
                cred = ExtractCredential(credential); // We dont actually care about the credential; we only care about +its certificate and signatures+...
                cred = AuthMgr.AcceptCertificate(cred); // ... that check will throw an exception if cert is bad. *NOTE WELL* return value here is not being used...
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while importing or accepting the remote credential is logged and
                // becomes a false result instead of an exception.
                Trace(true, Common.LogSeverity.warning, "W5193-06: credential [" + credential + "] was not accepted: ", ex, Common.ObjectDebugFormatter.ToDebugString(cred));
            }
            return false;
        }

        public byte[] Transact(byte[] input)
        {
            byte[] ret = null;
            try
            {
                // Blocks on the asynchronous step; a failure surfaces as an AggregateException,
                // which the catch below wraps again.
                ret = Context.Transact(input).Result;
                if (Context.IsCompleted)
                {
                    // We're done. We either succeeded or failed.
                    if (Context.Error == null)
                    {
                        RemoteCredential = ExtractCredential(Context.RemoteCredential);
                        Trace(Verbose, Common.LogSeverity.network, "M5191-01: authentication " + UseCase + " successful.", RemoteCredential.ToDebugString());
                    }
                    else
                    {
                        Error = Context.Error;
                        Trace(Verbose, Common.LogSeverity.error, "E5191-01: authentication " + UseCase + " failed:", Error);
                    }

                    // Raised on every call that leaves the context completed, after
                    // RemoteCredential or Error has been set.
                    Completed?.Invoke(this, null);
                }
            }
            catch (Exception ex)
            {
                var rec = new ApplicationException("E5193-05: CUBE.NET authentication protocol P5191 failed.", ex);
                throw rec;
            }
            return ret;
        }

        public byte[] DeriveSessionKey(byte[] tweak = null)
        {
            // Passes this side's role along with the tweak to the context's key derivation.
            return Context.DeriveSessionKey(IsResponder, tweak);
        }

        private CubeNetCertificate ExtractCredential(IP5191Credential argument)
        {

            // Gets the security provider from the adapter's services so the P5191 credential can
            // be imported as a CubeNetCertificate.
            Adapter.GetService<ISecurityProvider>(out ISecurityProvider provider);
            return argument.ImportFromP5191(provider);
        }

        private readonly Lazy<IP5191Context> _context;
        private readonly Lazy<IP5191Credential> _credential;
    }
    /// <summary>
    /// Encrypts frames with AES-CBC. Instead of using random IVs, it derives each IV from a
    /// per-direction frame counter, so the reader can recompute and check the IV of every frame it
    /// receives.
    /// </summary>
    class S5196ProtectedStream : ProtectedStream
    {
        protected IAuthenticationProtocol AC { get; }

        public S5196ProtectedStream(IAuthenticationProtocol ac, bool inbound)
        {
            this.AC = ac;
            // Write and read IV keys use opposite suffixes. An inbound stream writes with the
            // _server key and reads with the _client key, and an outbound stream does the reverse,
            // so each side reads with the key its peer writes with.
            this._ivgwrite = new Lazy<SymmetricAlgorithm>(() => CreateIVGenerationAlgorithm(inbound));
            this._ivgread = new Lazy<SymmetricAlgorithm>(() => CreateIVGenerationAlgorithm(!inbound));
            // The mask is shared by both directions and derived once, on the first IV.
            this._ivmask = new Lazy<byte[]>(() => DeriveSessionKey("_ivmask"));
            IsInbound = inbound;
        }

        private byte[] IVMask => _ivmask.Value;

        private string GetTweakSuffix(bool inbound)
        {
            if (inbound)
            {
                return "_server";
            }
            return "_client";
        }

        private SymmetricAlgorithm IvgWrite => _ivgwrite.Value;
        private SymmetricAlgorithm IvgRead => _ivgread.Value;

        private bool IsInbound { get; }
        
        protected override SymmetricAlgorithm CreateProtectionAlgorithm()
        {
            var ret = Aes.Create();
            ret.Mode = CipherMode.CBC;
            ret.Padding = PaddingMode.PKCS7;
            ret.BlockSize = 8 * BlockByteSize;
            // The data key uses its own tweak, separate from the IV keys and the mask.
            ret.Key = DeriveSessionKey("_data");
            return ret;
        }

        private SymmetricAlgorithm CreateIVGenerationAlgorithm(bool inbound)
        {
            var ret = Aes.Create();
            ret.Mode = CipherMode.ECB;
            ret.Padding = PaddingMode.None;
            ret.BlockSize = 8 * BlockByteSize;
            ret.Key = DeriveSessionKey("_ivgen" + GetTweakSuffix(inbound));
            return ret;
        }

        private byte[] DeriveSessionKey(string tweak)
        {
            // Each tweak string is hashed with SHA-256 over its UTF-8 bytes before being passed to
            // the authentication protocol.
            return AC.DeriveSessionKey(tweak.ToUTF8().ToSHA256());
        }

        protected override byte[] CreateNextIV()
        {
            // The first IV written uses sequence 0; the counter advances only after an IV is
            // produced.
            var ret = IVPrepare(_writesequence);
            ret = IVEncrypt(ret, false);
            _writesequence++;
            return ret;
        }

        protected override byte[] ValidateIV(byte[] argument)
        {
            var ret = IVPrepare(_readsequence);
            ret = IVEncrypt(ret, true);
            // Frames must arrive in order with none missing. The read counter advances only on a
            // match, so after one lost or reordered frame every later check fails too.
            if (argument.CompareS(ret) != 0)
            {
                throw new ApplicationException("E4056-21: protected stream frame sequence error.");
            }
            _readsequence++;
            return argument;
        }

        private byte[] IVPrepare(long sequence)
        {
            byte[] data = new byte[BlockByteSize];
            // The mask must be at least BlockByteSize bytes long, or Array.Copy throws.
            Array.Copy(IVMask, data, data.Length);
            var sqn = BitConverter.GetBytes(sequence);
            // XORs the 8 bytes of the sequence, in BitConverter's machine byte order, into the
            // first 8 mask bytes; on a little-endian machine, sequence 1 flips only the lowest bit
            // of byte 0.
            for (int i = 0; i < 8; i++)
            {
                data[i] = (byte)(data[i] ^ sqn[i]);
            }
            return data;
        }

        private byte[] IVEncrypt(byte[] argument, bool reading)
        {
            byte[] ret;
            using (var enc = (reading ? IvgRead : IvgWrite).CreateEncryptor())
            {
                ret = enc.TransformFinalBlock(argument, 0, argument.Length);
            }
            return ret;
        }

        long _readsequence;
        long _writesequence;
        private readonly Lazy<SymmetricAlgorithm> _ivgwrite;
        private readonly Lazy<SymmetricAlgorithm> _ivgread;
        private readonly Lazy<byte[]> _ivmask;
    }

    /// <summary>
    /// Hands out strictly increasing UTC timestamps across all callers, even when the clock has not
    /// advanced or has moved backwards.
    /// </summary>
    public static class TimestampFactory
    {
        private static DateTime _last;

        public static DateTime GetNextTimestamp()
        {
            DateTime tmr;
            lock(_lock)
            {
                // Steps forward one tick at a time from now until it passes the last value: with
                // last at tick 105 and now at tick 103, the result is tick 106. The loop runs once
                // per tick of the gap.
                for (tmr = DateTime.UtcNow; tmr <= _last; tmr = tmr.AddTicks(1))
                {
                }
                _last = tmr;
            }
            return tmr;
        }

        private static object _lock = new object();
    }

    /// <summary>
    /// Maps a Base32 key identifier to the certificates that share that key, and answers lookups
    /// with the first certificate inserted for it.
    /// </summary>
    public class X509CertificateKeyMap : ICertificateKeyMap
    {
        class Entry
        {
            public Entry(string keyid)
            {
                _certificates = new Dictionary<string, X509Certificate2>();
            }

            public X509Certificate2 Certificate { get; private set; }
            /// <summary>
            /// Keeps every certificate by hash string, and a repeat overwrites its own slot. Only
            /// the first certificate becomes Certificate, and only that call returns true.
            /// </summary>
            public bool AddCertificate(X509Certificate2 cert)
            {
                var fp = cert.GetCertHashString();
                bool ret = false;
                lock (_certificates)
                {
                    _certificates[fp] = cert;
                    if (Certificate == null)
                    {
                        Certificate = cert;
                        ret = true;
                    }
                }
                return ret;
            }

            private readonly Dictionary<string, X509Certificate2> _certificates;                        
        }
        public X509CertificateKeyMap()
        {
            _entries = new Dictionary<string, Entry>();
        }
        
        public X509Certificate2 Lookup(string keyid)
        {
            // An unknown key identifier gives null without creating an entry.
            return this.GetEntry(keyid)?.Certificate;
        }

        public bool Insert(X509Certificate2 cert)
        {
            string keyid = cert.GetKeyIdentifier().ToBase32();
            // Returns true only when this certificate is the first for its key identifier; later
            // certificates with the same key are stored, but Lookup keeps returning the first.
            return GetEntry(keyid, true).AddCertificate(cert);
        }

        private Entry GetEntry(string keyid, bool createif = false)
        {
            Entry ret;
            lock(_entries)
            {
                // Lookup and creation happen under one lock, so two concurrent inserts for a new
                // key share one entry.
                if (!_entries.TryGetValue(keyid, out ret) && createif)
                {
                    ret = new Entry(keyid);
                    _entries.Add(keyid, ret);
                }
            }
            return ret;
        }
        private readonly Dictionary<string, Entry> _entries;
    }
}
