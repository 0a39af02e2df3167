using Common;
using BRIVOTEC.Exceptions;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Drivers;
using Serialization.BER;
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// provides cube security services to CUBE.
    /// </summary>
    public abstract class CubeNetSecurityProvider
    :
      ISecurityProvider, IServiceProvider, IDisposable
    {
        /// <summary>
        /// indicates whether diagnostics are available or not.
        /// </summary>
        protected bool Verbose => Common.ClassTrace.IsTraceEnabled(typeof(CubeNetSecurityProvider));

        /// <summary>
        /// Compiled only into DEBUG builds, so calls to this overload and the evaluation of their
        /// arguments vanish from release builds.
        /// </summary>
        [Conditional("DEBUG")]
        protected void Trace(string message, params object[] data)
        {
            Trace(Verbose, Common.LogSeverity.debug, message, data);
        }

        /// <summary>
        /// Unlike the overload above, this one always exists, and the caller decides through
        /// condition whether anything is logged.
        /// </summary>
        protected void Trace(bool condition, Common.LogSeverity severity, string message, params object[] data)
        {
            if (condition)
                Common.Log.Create(severity)
                  .WithHeader("[{0,-30}] {1}", this.GetType().Name, message)
                  .WithData(data)
                  .Submit();
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Common.Log.Create(Common.LogSeverity.warning)
                 .WithHeader("[{0,-30}] {1}", this.GetType().Name, message)
                 .WithData(data)
                 .Submit();
        }


        protected void CheckArgument(bool condition, string message = null)
        {
            if (!condition)
                throw new ArgumentException(
                  message ??
                    ("E5195-05: bad argument."));
        }

        /// <summary>
        /// validates whether the encoding has been done correctly, otherwise throw error.
        /// </summary>
        void DecodeCheck(bool expression, string note = null)
        {
            if (!expression)
                throw new ArgumentException(note ?? "E4056-02: BER encoding not accepted.");
        }

        /// <summary>
        /// releases the instance of the provider.
        /// </summary>
        public void Dispose()
        {
            // The argument is true on the explicit path. GC.SuppressFinalize then stops a
            // finalizer from running a second cleanup.
            Dispose(disposed: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposed)
        {
        }

        /// <summary>
        /// retrieves sub-services from the provider.
        /// </summary>
        public virtual object GetService(Type serviceType)
        {
            throw new NotImplementedException();
        }

        protected abstract CubeNetPublicKeyInfo LoadRsaKey(RSA rsa);

        protected abstract CubeNetPublicKeyInfo LoadECKey(ECDsa ec);

        protected abstract CubeNetPublicKeyInfo LoadX509Certificate(X509Certificate2 cert);

        /// <summary>
        /// security directory where to place and locate the PFX related stuff, the location is cross-platform and depends on
        /// the operating system type.
        /// </summary>
        public string SecurityDirectory => _securitydirectory.Value;

        /// <summary>
        /// the key set as default, or the automatically loaded key when none has been set.
        /// </summary>
        public CubeNetPublicKeyInfo DefaultKey => _defaultkey ?? _automatickey.Value;

        /// <summary>
        /// the PFX file from which the default key is loaded, when set.
        /// </summary>
        public string DefaultPfxFileName { get; set; }

        /// <summary>
        /// the directory used instead of the default security directory, when set.
        /// </summary>
        public static string DefaultSecurityDirectory { get; set; }

        /// <summary>
        /// Both values are created on first access and cached. A failure in the factory is cached
        /// by Lazy too, and the same exception is thrown again on every later access.
        /// </summary>
        private readonly Lazy<CubeNetPublicKeyInfo> _automatickey;
        private readonly Lazy<string> _securitydirectory;
        private CubeNetPublicKeyInfo _defaultkey;

        /// <summary>
        /// Only the factories are stored here. No directory is created and no key is loaded until
        /// first use.
        /// </summary>
        public CubeNetSecurityProvider()
        {
            _automatickey = new Lazy<CubeNetPublicKeyInfo>(ValidateAutomaticDefaultKey);
            _securitydirectory = new Lazy<string>(ValidateSecurityDirectory);
        }

        /// <summary>
        /// validates the security directory, the pattern needs to consider existing folders and find an order in which
        /// to use an existing folder or create a folder anyway.
        /// </summary>
        protected virtual string ValidateSecurityDirectory()
        {
            string s = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // When DefaultSecurityDirectory is set, it replaces the whole path under
            // LocalApplicationData and is not appended to it.
            s = DefaultSecurityDirectory ?? System.IO.Path.Combine(s, "QUASADEX", "Security", "PFX");

            // CreateDirectory also creates missing parent folders, so a fresh machine gets the
            // whole chain.
            if (!System.IO.Directory.Exists(s))
                System.IO.Directory.CreateDirectory(s);

            return s;
        }

        /// <summary>
        /// validates the default key to be used, loading it from the default PFX file when one has been set,
        /// otherwise from the default key container.
        /// </summary>
        protected virtual CubeNetPublicKeyInfo ValidateAutomaticDefaultKey()
        {
            CubeNetPublicKeyInfo k;

            // Setting DefaultPfxFileName has an effect only before DefaultKey is first read,
            // because the result is cached by the Lazy.
            if (DefaultPfxFileName != null)
            {
                // CredentialTryLoad returns null when the file is missing, which ends up in the
                // exception below, and throws itself when the file cannot be read.
                var cert = CredentialTryLoad(DefaultPfxFileName);

                if (cert != null)
                    k = LoadX509Certificate(cert);
                else
                    throw new ApplicationException("E5168-14: unable to load private-key from " + DefaultPfxFileName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
            }
            else
                k = this.OpenKey("cubenetdefaultkey");

            // This proves the private key works by signing random bytes, rather than relying only
            // on a HasPrivateKey flag.
            if (!IsPrivateKeyAvailable(k.KeyObject))
                throw new ApplicationException("E5168-11: private key unavailable.");

            return k;
        }

        /// <summary>
        /// load the key with the file-name, the file-name is the default source for loading the public/private key,
        /// from this point the only format accepted is PFX. when the file isn't there we'll generate a new one,
        /// and when the file or the new one cannot be loaded we'll throw.
        /// </summary>
        protected virtual CubeNetPublicKeyInfo OpenKey(string containername, Data.CubeCredentialParameters? cp = null)
        {
            X509Certificate2 cert = null;

            // cp may be changed in place below (UserName gets filled in), so a caller's object can
            // come back modified.
            cp ??= new Data.CubeCredentialParameters();

            // Rejecting bad file names keeps the container name from leaving SecurityDirectory
            // through Path.Combine.
            if (!Common.NameValidation.ValidateFileName(containername))
                throw new ArgumentException("E5231-09: malformed key container name.");

            // When no user name is given, it comes from the container name: "cubenetdefaultkey"
            // becomes "CN=cubenetdefaultkey".
            if (cp.UserName == null)
                cp.UserName = System.IO.Path.GetFileNameWithoutExtension(containername);

            // The values are concatenated without escaping, so a comma or equals sign in UserName
            // or OrganizationUnit changes the distinguished name.
            string u = "CN=" + cp.UserName;

            if (cp.OrganizationUnit != null)
                u += ",OU=" + cp.OrganizationUnit;

            string c = System.IO.Path.Combine(SecurityDirectory, containername);

            // Only a missing file gets a newly generated credential. A file that exists but cannot
            // be loaded throws, so the stored key is never overwritten.
            cert = CredentialTryLoad(c);

            if (cert == null)
            {
                GenerateCredential(c, u);

                // The file is reloaded rather than the generated certificate being kept, so the
                // key used is exactly what was persisted.
                cert = CredentialTryLoad(c);

                if (cert == null)
                    throw new ApplicationException("E5121-17: container " + c.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " failed to generate credential.");
            }

            return LoadX509Certificate(cert);
        }

        /// <summary>
        /// create a new key associated with a container, add or generate the private-key if needed, and create an X509 certificate in the process.
        /// </summary>
        public virtual CubeNetPublicKeyInfo CreatePublicKey(string containername, Data.CubeCredentialParameters? cp = null)
        {
            return LoadPublicKey(this.OpenKey(containername, cp));
        }

        /// <summary>
        /// creates a network certificate for the subject, signed with the signer key for the given disposition and
        /// the optional contingent restriction.
        /// </summary>
        public virtual CubeNetCertificate CreateCertificate(object signerkey, BRIVOTEC.Security.Data.Subject subject, CertificateDisposition disposition, string? contingent)
        {
            CheckArgument(signerkey != null, "E4073-05: certificate signer key required.");
            CheckArgument(subject != null, "E4073-06: certificate subject required.");

            var ek = Encode(subject, SecurityFormat.SubjectPublicKey);
            var s = new Signature();
            var c = new CubeNetCertificate();

            // TimeCreated is written into the signed data, so the certificate and
            // ValidateSignature must use this same value.
            s.TimeCreated = TimestampFactory.GetNextTimestamp();

            /* the to-be-signed data is what we need to prepare here, it is unique as it depends
             * on the net-work, the subject, the time of the operation, it's reason and
             * possibly the contingent restriction of the signature, which will restrict further
             * to just those aspects. */
            var ekTbs = Security.CubeNetSignatureFormatter.EncodeCertificateTBS(ek, subject.NetworkName, disposition, s.TimeCreated, contingent);

            var skey = LoadPublicKey(signerkey);

            // The signer key may only carry a public key, so this check runs after loading and
            // before signing.
            CheckArgument(skey.HasPrivateKey,
              "E5121-19: signer [" + skey + "] private-key required.");

            byte[] t = ekTbs;

            s.Verifier = Sign(skey, t);
            s.Disposition = disposition;

            /* we only add the key into the signature if the key isn't the same as the
             * key which is signed (i.e. selfsigned) */
            if (skey.KeyIdentifier != subject.PublicKey.KeyIdentifier)
                s.PublicKey = skey;

            c.ContingentRestriction = contingent;
            c.Signatures = new[] { s };
            c.Subject = subject;

            var f = c.Subject.PublicKey.Format;

            // With the single signature created here, this equals disposition. The same rule is
            // used when validating.
            c.Disposition = c.Signatures.Max(e => e.Disposition);
            return c;
        }

        public virtual Abstract.IAuthenticationContext CreateAuthenticationContext(bool client)
        {
            throw new NotImplementedException();
        }

        public virtual Abstract.ProtectedStream CreateProtectedStream(Abstract.IAuthenticationContext ac, bool inbound)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// creates a subject associated with the public key, and a name that is suggested for the public key, to be honoured or not
        /// by the certificate signer.
        /// </summary>
        public virtual Data.Subject CreateSubject(string name, object publickey)
        {
            return new(name, LoadPublicKey(publickey));
        }

        /// <summary>
        /// loads the key based on the "argument" provided to us, the argument accepts various items such as,
        /// - CubeNetPublicKeyInfo will be returned as it is
        /// - string will load the certificate file with the name.
        /// - byte[] will decode the certificate or the public key.
        /// - X509Certificate2 will load the X509.
        /// - AsymmetricAlgorithm will load the key instance.
        /// </summary>
        public virtual CubeNetPublicKeyInfo Load(object argument, SecurityLoadParameters parameters = null)
        {
            CubeNetPublicKeyInfo b = null;

            parameters ??= new SecurityLoadParameters();

            // Strings and byte arrays are turned into other objects and checked again on the next
            // pass. A file, for example, becomes an X509Certificate2, which then returns.
            while (b == null)
            {
                if (argument == null)
                    throw new ArgumentNullException(nameof(argument));

                if (argument is CubeNetPublicKeyInfo pki)
                    return pki;

                if (argument is string filename)
                {
                    argument = LoadFile(filename, parameters);
                    continue;
                }

                if (argument is byte[] binary)
                {
                    argument = LoadBinary(binary);
                    continue;
                }

                if (argument is X509Certificate2 cert)
                    return LoadPublicKey(cert);

                if (argument is AsymmetricAlgorithm aa)
                    return LoadPublicKey(aa);

                if (argument != null)
                    throw new NotSupportedException("E4048-02: argument [" + argument.GetType().Name + "] was not accepted.");
            }

            throw new ArgumentException("E4074-04: argument required.");
        }

        public virtual CubeNetPublicKeyInfo LoadPublicKey(object argument)
        {
            CubeNetPublicKeyInfo b = null;

            // Raw keys and certificate collections are unwrapped and looped again. An empty
            // collection falls through to the NotSupportedException branch.
            do
            {
                if (argument is RSA rsa)
                    b = LoadRsaKey(rsa);
                else if (argument is ECDsa ec)
                    b = LoadECKey(ec);
                else if (argument is RawPublicKeyInfo rawpki)
                    argument = Load(rawpki.Encoded);
                else if (argument is CubeNetPublicKeyInfo cpki)
                    b = cpki;
                else if (argument is X509Certificate2Collection certs && 0 < certs.Count)
                    argument = certs[0];
                else if (argument is X509Certificate2 cert)
                    return LoadX509Certificate(cert);
                else if (argument != null)
                    throw new NotSupportedException("E4058-22: public key argument type [" + argument.GetType().FullName + "] was not accepted.");
                else
                    throw new ArgumentException("E4074-02: public key argument required.");
            }
            while (b == null);
            return b;
        }

        public virtual CubeNetCertificate LoadCertificate(object argument)
        {
            if (argument is CubeNetCertificate xc)
                try
                {
                    return ConvertCertificateRawItems(xc);
                }
                catch (Exception e)
                {
                    throw new NetworkCertificateException("E5195-06: certificate validation failed.", e);
                }

            if (argument != null)
                throw new NotSupportedException("E4060-01: certificate argument [" + argument + "] was not supported.");

            throw new ArgumentNullException(nameof(argument));
        }

        public virtual byte[] Encode(object argument, SecurityFormat format)
        {
            using Common.DisposalContext dc = new(isdebug: true);
            var orig = argument;

            // The argument is unwrapped step by step down to bytes. For example, Subject becomes
            // CubeNetPublicKeyInfo, then the key object, then the encoded public key.
            while (!(argument is byte[]))
            {
                if (argument is Subject sub)
                    argument = sub.PublicKey;
                else if (argument is CubeNetPublicKeyInfo pk)
                    argument = pk.KeyObject;
                else if (argument is RawPublicKeyInfo rpki)
                    argument = rpki.Encoded;
                else if (argument is X509CertificateCollection certs)
                {
                    // Exactly one certificate is required, so it is clear which one gets encoded.
                    if (1 != certs.Count)
                        throw new ArgumentException("E4048-05: certificate collection must contain a single certificate.");

                    argument = certs[0];
                }
                else if (argument is X509Certificate2 cert)
                {
                    switch (format)
                    {
                        case SecurityFormat.Certificate:
                            argument = cert.Export(X509ContentType.Cert);
                            break;
                        case SecurityFormat.SubjectPublicKey:
                            argument = Common.X509.CommonX509Methods.GetSubjectPublicKeyInfo(cert);
                            break;
                        default:
                            throw new ArgumentException("E4048-07: argument [" + argument + "] format " + format + " was not supported.");
                    }
                }
                else if (argument is AsymmetricAlgorithm alg)
                    argument = Common.X509.PublicKeySerializer.EncodePublicKey(alg);

                else if (argument != null)
                    throw new NotSupportedException("E4048-72: argument [" + argument + "] cannot be encoded.");

                else
                    throw new ArgumentException("E4049-06: argument required [" + orig?.GetType()?.Name + "].");
            }

            return (byte[])argument;
        }

        public virtual byte[] Decrypt(object key, byte[] content, SecurityEncryptParameters? parameters = null)
        {
            using var dc = new Common.DisposalContext(isdebug: true);

            var kp = ConvertToKeyObject(key);
            return SelectDriver(kp).Decrypt(kp, content);
        }

        public virtual byte[] Encrypt(object key, byte[] content, SecurityEncryptParameters? parameters = null)
        {
            using var dc = new Common.DisposalContext(isdebug: true);
            
            var kp = ConvertToKeyObject(key);
            
            return SelectDriver(kp).Encrypt(kp, content);
        }

        public virtual byte[] Sign(object key, byte[] content)
        {
            // There is no password, padding or other option: parameters is not used by Encrypt or
            // Decrypt.
            using var dc = new Common.DisposalContext(isdebug: false);

            var kp = ConvertToKeyObject(key);
            var d = SelectDriver(kp);
            return d.Sign(kp, content);
        }

        public virtual bool Verify(object key, byte[] content, byte[] signature)
        {
            using var dc = new Common.DisposalContext(isdebug: false);

            var kp = ConvertToKeyObject(key);
            var d = SelectDriver(kp);
            bool b;

            b = d.Verify(kp, content, signature);

            return b;
        }

        public virtual CertificateValidationResult ValidateCertificate(CubeNetCertificate certificate)
        {
            if (certificate == null || (certificate.Subject?.PublicKey != null && certificate.Signatures?.Length > 0))
                certificate = ConvertCertificateRawItems(certificate);

            var subject = certificate.Subject;
            var sigs = certificate.Signatures ?? Enumerable.Empty<Signature>();
            CertificateValidationResult vr;

            if (subject == null)
                vr = CertificateValidationResult.SubjectMissing;

            else if (subject.PublicKey == null)
                vr = CertificateValidationResult.PublicKeyMissing;

            else if (subject.NetworkName == null)
                vr = CertificateValidationResult.NetworkNameMissing;

            else if (!sigs.Any())
                vr = CertificateValidationResult.NoSignatures;
            else
            {
                // Only unvalidated signatures are checked. A signature that already has a status
                // keeps it, so a certificate that was checked before is not checked again.
                foreach (var sig in sigs.Where(s => s.Status == CertificateValidationResult.Unvalidated))
                    ValidateSignature(subject, sig, certificate.Disposition, certificate.ContingentRestriction);

                if (sigs.Any(s => s.Status != CertificateValidationResult.Validated))
                    vr = CertificateValidationResult.InvalidSignature;
                else if (certificate.Disposition > sigs.Max(s => s.Disposition))
                    vr = CertificateValidationResult.InvalidSignature;
                else
                    vr = CertificateValidationResult.Validated;
            }

            return vr;
        }

        /// <summary>
        /// selects the verifier based on the provided "argument", the verifier is an object that is able to verify a certificate
        /// employing certain algorithms.
        /// </summary>
        protected internal IAlgorithmDriver SelectDriver(AsymmetricAlgorithm key)
        {
            IAlgorithmDriver r;

            // A new driver is made on every call, so drivers hold no state between operations.
            if (key is RSA)
                r = new RSADriver();

            else if (key is ECDsa)
                r = new ECDsaDriver();

            else
                throw new NotImplementedException("E5067-14: algorithm [" + key + "] is not supported.");

            return r;
        }

        AsymmetricAlgorithm ConvertToKeyObject(object key)
        {
            if (key is RawPublicKeyInfo)
                key = LoadPublicKey(key);

            AsymmetricAlgorithm kp;
            if (key is CubeNetPublicKeyInfo kpi)
                kp = kpi.KeyObject;

            else if (key is AsymmetricAlgorithm aa)
                kp = aa;

            else
                throw new ArgumentException("E5082-26: argument [" + key + "] was not accepted.");

            return kp;
        }

        private CubeNetCertificate ConvertCertificateRawItems(CubeNetCertificate certificate)
        {
            CheckArgument(certificate != null);
            CheckArgument(certificate.Subject != null);
            CheckArgument(certificate.Subject.PublicKey != null);
            CheckArgument(certificate.Signatures != null && certificate.Signatures.Length > 0, "E5195-07: certificate signature was missing.");

            // Raw keys are replaced in place by loaded key objects, so the caller's certificate
            // instance is modified.
            certificate.Subject.PublicKey = LoadPublicKey(certificate.Subject.PublicKey);

            /* the individual signatures of the certificates may (or may not be assigned to a key when the certificate is loaded, if the key is assigned
             * we'll need to load it to set in motion the entire process of signature-validation and verifier selection so we can complete the validation
             * for all signatures, which depends on the key(s) that are used to sign the certificate(s) */
            foreach (var sig in certificate.Signatures)
                sig.PublicKey = (sig.PublicKey != null ? LoadPublicKey(sig.PublicKey) : null);

            return certificate;
        }

        static RSA GeneratePrivateKey()
        {
            return RSA.Create(2048);
        }

        /// <summary>
        /// makes the certificate exportable by encoding, decoding proceedure in a secured manner.
        /// </summary>
        static X509Certificate2 MakeExportable(X509Certificate2 certificate)
        {
            // A random one-time password protects the PKCS#12 round trip, which re-imports the key
            // as exportable and persisted.
            byte[] b = new byte[64];

            RandomNumberGenerator.Create().GetBytes(b);

            string m = b.ToBase32();
            byte[] v = certificate.Export(X509ContentType.Pkcs12, m);

            certificate = new X509Certificate2(v, m, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            return certificate;
        }

        /// <summary>
        /// generates a self-signed credential with a new private key and writes it as a PKCS#12 container
        /// to the designated file.
        /// </summary>
        void GenerateCredential(string filename, string subject)
        {
            RSA key = null;

            try
            {
                var n = DateTime.UtcNow;
                // The time of day is dropped so the validity starts at midnight UTC. A credential
                // made at 15:42 on a day is valid from 00:00 that day for ten years.
                n = new DateTime(n.Year, n.Month, n.Day, 0, 0, 0, DateTimeKind.Utc);

                key = GeneratePrivateKey();

                var kx = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var ck = kx.CreateSelfSigned(n, n.AddYears(10));
                
                // This export has an empty password, matching the empty password that
                // CredentialTryLoad passes to LoadPfx.
                var v = ck.Export(X509ContentType.Pkcs12, String.Empty);

                System.IO.File.WriteAllBytes(filename, v);
            }
            catch (Exception e)
            {
                throw e.PreserveStackTrace();
            }
            finally
            {
                key?.Dispose();
            }
        }

        /// <summary>
        /// attempts to load the pre-generated key from file, designated file-name, returns null when there is no
        /// such file and throws when the file cannot be loaded.
        /// </summary>
        X509Certificate2 CredentialTryLoad(string filename)
        {
            byte[] x;
            X509Certificate2 cert = null;

            try
            {
                if (System.IO.File.Exists(filename))
                {
                    x = System.IO.File.ReadAllBytes(filename);
                    cert = LoadPfx(x, String.Empty);

                    if (!cert.HasPrivateKey)
                        throw new ApplicationException("E5121-07: container " + filename.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " private-key unavailable.");
                }
            }
            catch (Exception e)
            {
                // A file that exists but cannot be loaded now is reported to the caller, so OpenKey
                // does not generate a new credential over the stored key.
                throw new ApplicationException("E5121-06: CUBE security failed to load credential from " + filename.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".", e);
            }

            return cert;
        }

        X509Certificate2 LoadPfx(byte[] content, string password)
        {
            var x = new X509Certificate2Collection();
            var s = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;

            // PersistKeySet keeps the private key stored beyond this object, unlike the ephemeral
            // import in LoadFile.
            x.Import(content, password, s);

            if (x.Count == 0)
                throw new ArgumentException("E4680-32: key container does not contain any certificates.");

            var c = x[0];

            if (!c.HasPrivateKey)
                throw new ArgumentException("E4680-33: certificate private-key required.");

            return c;
        }

        void ISecurityProvider.SetDefaultKey(object argument)
        {
            CubeNetPublicKeyInfo pki = null;

            // The default can only be changed before the automatic key has been created. After
            // that, DefaultKey would ignore the change.
            if (_automatickey.IsValueCreated)
                throw new InvalidOperationException("E5168-10: key already created.");

            while (pki == null)
            {
                if (argument is RSA rsa)
                    argument = LoadRsaKey(rsa);
                else if (argument is X509Certificate2 x509)
                    argument = LoadX509Certificate(x509);
                else if (argument is CubeNetPublicKeyInfo pk)
                    pki = pk;
                else if (argument != null)
                    throw new ArgumentException("E5082-24: default key argument [" + argument.GetType().Name + "] was not supported.");
                else
                {
                    // A null argument clears the override, so DefaultKey falls back to the
                    // automatic key.
                    _defaultkey = null;
                    return;
                }
            }

            if (pki != null && !pki.HasPrivateKey)
                throw new ApplicationException("E5168-11: private key unavailable.");

            _defaultkey = pki;
        }

        /// <summary>
        /// verifies the signature against the subject's to-be-signed data and records the outcome in the signature status.
        /// </summary>
        bool ValidateSignature(Subject subject, Signature signature, CertificateDisposition disposition, string contingent)
        {
            // The disposition stored in the signature is encoded here, not the one passed in for
            // the certificate. The certificate-level limit is checked by the caller.
            var t = CubeNetSignatureFormatter.EncodeCertificateTBS(Encode(subject.PublicKey, SecurityFormat.SubjectPublicKey), subject.NetworkName, signature.Disposition, signature.TimeCreated, contingent);
            // Self-signed signatures carry no key, so the subject's own key verifies them.
            var k = signature.PublicKey ?? subject.PublicKey;
            bool b = Verify(k, t, signature.Verifier);

            if (!b)
            {
                Warning(true, "W4068-10: network-certificate signature invalid.");
                signature.Status = CertificateValidationResult.InvalidSignature;
            }
            else
                signature.Status = CertificateValidationResult.Validated;

            return b;
        }

        protected bool IsPrivateKeyAvailable(X509Certificate2 cert)
        {
            return cert.HasPrivateKey;
        }

        /// <summary>
        /// checks whether the private key is usable by signing some random data with it.
        /// </summary>
        protected bool IsPrivateKeyAvailable(AsymmetricAlgorithm key)
        {
            bool r;
            byte[] b = new byte[16];

            RandomNumberGenerator.Create().GetBytes(b);

            try
            {
                if (key is RSA rsa)
                    rsa.SignData(b, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                else if (key is ECDsa ec)
                    ec.SignData(b, HashAlgorithmName.SHA256);
                else
                    throw new NotSupportedException();

                r = true;
            }
            catch (Exception)
            {
                r = false;
            }

            return r;
        }

        bool IsPrivateKeyExportable(object key)
        {
            bool r;

            try
            {
                if (key is RSA rsa)
                    rsa.ExportParameters(true);
                else
                    throw new NotSupportedException();

                r = true;
            }
            catch (Exception)
            {
                r = false;
            }

            return r;
        }

        X509Certificate2 LoadFile(string filename, SecurityLoadParameters parameters)
        {
            // EphemeralKeySet keeps the key in memory only and writes nothing to the key store.
            var s = X509KeyStorageFlags.EphemeralKeySet;
            var x = new X509Certificate2Collection();

            x.Import(filename, parameters.Password, s);

            // An empty file also fails this check, even though the message speaks of multiple
            // certificates.
            if (1 != x.Count)
                throw new ArgumentException("E5121-18: container contains multiple certificates.");

            return x[0];
        }

        object LoadBinary(byte[] binary)
        {
            object r;

            try
            {
                var n = BERNode.Parse(binary);

                // A certificate is a sequence of three parts (to-be-signed data, algorithm,
                // signature). Any other count is decoded as a public key.
                if (3 == n.Nodes.Count)
                    r = LoadX509Certificate(new X509Certificate2(binary));
                else
                    r = Common.X509.PublicKeySerializer.DecodePublicKey(binary);
            }
            catch (Exception e)
            {
                // The original error is kept. If the bytes cannot be parsed, this call throws
                // again and the warning is never logged.
                Warning(true, "W5082-22: public key decoding error:", e, Common.HexDump.Convert(binary, 16), BERNode.Parse(binary).ToPrettyString());
                throw e.PreserveStackTrace();
            }

            return r;
        }
    }
}
