/*
 * Loads, creates, saves and exports X.509 credentials held as PKCS#12 (PFX) files, raw PKCS#12
 * bytes or platform certificate stores, and turns them into security contexts. Every opening path,
 * whether file, byte array, stream, store lookup or single certificate, ends in
 * OpenCredentialCached. That method asks the Validator for a certificate entry and hands it
 * CreateCredential as the factory that builds and registers a PfxSecurityCredential. Passwords
 * arrive as plain strings or password handles and are turned into plain text only right before the
 * platform import or export. Saving goes either to a PFX path derived from the credential
 * parameters or to a named certificate store. Trust-manager queries are forwarded to the shared
 * PfxRootCertificates instance.
 */
namespace DORLERIA.Security
{
    using System;
    using System.Threading.Tasks;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.IO;
    using System.Net.NetworkInformation;
    using System.Linq;
    using System.Collections.Generic;
    using Common;
    using Exceptions;
    using Security.Data;
    using Security.Abstract;
    using global::Security;
    using global::Security.P4363;
    using global::Security.P4363.Abstract;
    using Configuration;
    using global::Security.Context;
    using global::Security.Interfaces.Passwords;
    using Diagnostics;

    public class PfxProtectionService : ProtectionService, IAONProtectionService, IDatabaseProtectionService, ICertificateTrustManager, ISecurityTransfer
    {
        /// <summary>
        /// Set by the constructor to the first instance built in the process; later constructions
        /// still succeed but leave this field unchanged.
        /// </summary>
        private static PfxProtectionService _firstinstance = null;

        public PfxProtectionService()
        {
            // The allocated ID only serves to tell instances apart in ToString and therefore in
            // log headers.
            this.ID = ObjectIDFactory.Allocate();
            this.TrustedRoots = new X509Certificate2Collection();
            this.AdditionalCertificates = new X509Certificate2Collection();
            // The validator receives a back-reference to this service, and it is created after
            // both certificate collections have been assigned.
            this.Validator = new PfxCertificateValidator(this);
            if (_firstinstance == null)
            {
                _firstinstance = this;
            }
            else
            {
                // The warning carries the stack trace of the second construction, so the log shows
                // where the extra instance came from.
                Log.CreateWarning().WithHeader("R5072-22: secondary instance of PFX service created.").WithStackTrace().Submit();
            }
        }

        protected int ID { get; }

        internal X509Certificate2Collection TrustedRoots { get; }

        internal X509Certificate2Collection AdditionalCertificates { get; }

        /// <summary>
        /// Returns the shared PfxRootCertificates singleton, not this instance's TrustedRoots
        /// collection, so every instance answers trust queries from the same source.
        /// </summary>
        public ICertificateTrustManager TrustedRootsManager => PfxRootCertificates.Instance;

        public override string ToString()
        {
            // Yields text such as "PfxProtectionService(7)", which OpenCredentialCached pads to 30
            // characters as a log prefix.
            return this.GetType().Name + "(" + ID.ToString() + ")";
        }

        /// <summary>
        /// Internal debugging trace control.
        /// </summary>
        protected override bool ShowVerbose => base.ShowVerbose || ClassTrace.IsTraceEnabled(typeof(PfxProtectionVerboseTraceFlag));

        /// <summary>
        /// Internal debugging trace control.
        /// </summary>
        protected bool ShowWarnings => this.ShowVerbose;

        /// <summary>
        /// Validator instance that encapsulates the cached certificate chain and credential objects.
        /// </summary>
        public PfxCertificateValidator Validator { get; }

        /// <summary>
        /// Throws ApplicationException with the given message, or with the generic trust-manager
        /// message when none is passed, whenever the condition is false.
        /// </summary>
        private void Check(bool condition, string? message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "E4516-09: trust manager check.");
            }
        }

        /// <summary>
        /// Joins the two parts with a slash, so "server" and "k1" give "server/k1"; neither part is
        /// checked for null or for a slash of its own.
        /// </summary>
        public static string DeriveUserName(string certname, string keyid)
        {
            // concatenate such that certificates with user name suffices can be easily identified (like AD users)           
            return certname + "/" + keyid;
        }

        /// <summary>
        /// Derives the full path of the PFX file described by the credential parameters.
        /// </summary>
        public static string DerivePfxFileName(ICredentialParameters p)
        {
            // FileName wins over Name; when both are null, empty or whitespace, no path can be
            // built and the call fails here.
            string? filename = p.FileName ?? p.Name;
            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentException("E4831-02: username or filename required.");
            }
            // A relative name is resolved against the parameters' SecurityDirectory when one is
            // set, otherwise against the configured credential directory; a rooted path is kept as
            // given.
            if (!Path.IsPathRooted(filename))
            {
                string? dir = p.SecurityDirectory;
                if (dir != null)
                {
                    filename = Path.Combine(dir, filename);
                }
                else
                {
                    filename = Path.Combine(DORLERIAConfiguration.CredentialDirectory, filename);
                }
            }
            // append suffix only if missing
            if (!filename.EndsWith(".pfx", StringComparison.InvariantCultureIgnoreCase))
            {
                // The suffix test ignores case, so "svc.PFX" stays unchanged while "svc" becomes
                // "svc.pfx".
                filename += ".pfx";
            }
            // GetFullPath resolves any "." or ".." segments, so SecurityDirectory "/etc/creds"
            // with Name "svc" yields "/etc/creds/svc.pfx".
            filename = Path.GetFullPath(filename);
            return filename;
        }

        /// <summary>
        /// Accepts the password as a string, as null, or as an IPasswordHandle; any other type is
        /// rejected before the file system is touched.
        /// </summary>
        public ISecurityContext Load(string filename, object? password = null)
        {
            CredentialParameters cp = new CredentialParameters();
            cp.FileName = filename;

            string? passtext = password as string;
            if (passtext != null)
            {
                cp.Password = PasswordFactory.FromPlainText(passtext);
            }
            else if (password == null)
            {
                cp.Password = PasswordFactory.FromPlainText(null); // empty password
            }
            else
            {
                IPasswordHandle? hpassword = password as IPasswordHandle;
                if (hpassword != null)
                {
                    cp.Password = hpassword;
                }
                else
                {
                    throw new NotSupportedException("E4735-24: PFX password argument [" + password.GetType().FullName + "] was not supported.");
                }
            }

            // The parameters built here carry only the file name and password, so directory
            // resolution falls back to the configured credential directory unless the name is
            // rooted.
            return this.LoadFromFile(cp);
        }

        /// <summary>
        /// Path resolution and the existence check run outside the try block, so a missing file
        /// surfaces as FileNotFoundException and is not wrapped.
        /// </summary>
        private ISecurityContext LoadFromFile(ICredentialParameters cp)
        {
            string? pfx = DerivePfxFileName(cp);
            if (string.IsNullOrWhiteSpace(pfx))
            {
                throw new ArgumentException("E4588-18: credential filename was missing.");
            }
            if (!File.Exists(pfx))
            {
                throw new FileNotFoundException("E4588-20: credential file " + pfx.Quote() + " not found.");
            }

            ISecurityContext context;
            try
            {
                byte[] rawcontent = File.ReadAllBytes(pfx);
                context = this.OpenFromPkcs12Content(rawcontent, cp.Password);
                // The parameters are attached only after a successful open, so the returned
                // context keeps a record of the file and password it came from.
                context.SetAttribute("parameters", cp);
            }
            catch (Exception loadex)
            {
                // Only this specific CryptographicException code becomes InvalidPasswordException;
                // every other failure, including read errors and failed Check calls, is wrapped in
                // ApplicationException.
                if (loadex is CryptographicException && loadex.HResult == unchecked((int)(0x80070056))) // ERROR_INVALID_PASSWORD
                {
                    throw new InvalidPasswordException("E4517-02: credential file " + pfx.Quote() + " invalid or missing password.", loadex);
                }
                else
                {
                    throw new ApplicationException("E4422-02: failed to load credential from " + pfx.Quote() + ".", loadex);
                }
            }
            return context;
        }

        /// <summary>
        /// Unlike the file path, every failure here, including a wrong password, is wrapped in the
        /// same ApplicationException; persistkeyset is passed through to the key storage flags.
        /// </summary>
        public ISecurityContext Load(byte[] data, string password, bool persistkeyset = true)
        {            
            try
            {
                return this.OpenFromPkcs12Content(data, PasswordFactory.FromPlainText(password), persistkeyset);
            }
            catch (Exception e)
            {
                throw new ApplicationException("E4422-04: failed to load credential from PKCS#12 content.", e);
            }
        }

        /// <summary>
        /// The whole stream is read into memory and opened without a password, and, unlike
        /// OpenFromPkcs12Content, no private-key check is made before the certificates reach
        /// OpenCredentialCached.
        /// </summary>
        public ISecurityContext Load(Stream certdata)
        {
            byte[] rawcontent = certdata.ReadArray();
            X509Certificate2Collection certs = PfxCertificateLoader.GetCollection(rawcontent);
            return this.OpenCredentialCached(certs.Cast<X509Certificate2>());
        }

        /// <summary>
        /// Delegates to the certificate factory; this public overload is not the private
        /// CreateCredential(X509Certificate2[]) passed as the credential factory.
        /// </summary>
        public SecurityStatusResult CreateCredential(CredentialParameters p)
        {
            return DORLERIACertificateFactory.CreateCredential(p);
        }

        public ISecurityContext OpenCredential(CredentialParameters p)
        {
            ISecurityContext context;
            // The sources are tried in a fixed order: the certificate store when UseStore is set,
            // then in-memory Pkcs12Content, then the PFX file, so later sources are ignored once
            // an earlier one applies.
            if (p.UseStore)
            {
                context = this.TryOpenFromCertStore(p.Name, p.StoreName, p.CertHash, p.UseMachineStore);
            }
            else
            {
                 byte[]? rawcontent = p.Pkcs12Content;
                if (rawcontent != null)
                {
                    context = this.OpenFromPkcs12Content(rawcontent, p.Password);
                }
                else
                {
                    context = this.LoadFromFile(p);
                }
            }
            return context;
        }

        public ISecurityContext OpenCredential(X509Certificate2 c)
        {
            // A single certificate is wrapped in a one-element array so it takes the same cached
            // path as a collection.
            return this.OpenCredentialCached(new X509Certificate2[] { c });
        }

        public ISecurityContext OpenCredential(X509Certificate2Collection col)
        {
            return this.OpenCredentialCached(col.Cast<X509Certificate2>());
        }

        public void Save(ISecurityContext s, CredentialParameters p)
        {
            // Both branches require a leaf certificate, even the store branch, which itself writes
            // the whole collection.
            X509Certificate2? cert = s.GetX509Certificate2();
            X509Certificate2Collection certs = s.GetX509CertificateCollection();
            if (cert == null) 
            {
                throw new ArgumentException("E4586-25: security context [" + s + "] has no associated X.509 certificate.");                
            }
            if (p.UseStore)
            {
                this.SaveToStore(certs, p);
            }
            else
            {
                this.SaveToFile(s, cert, p);
            }
        }

        private void SaveToFile(ISecurityContext s, X509Certificate2 c, CredentialParameters p)
        {
            byte[] rawkeydata;
            string pfx = DerivePfxFileName(p);
            // A PfxSecurityCredential exports through its own method; any other context falls back
            // to exporting just the certificate c. In both cases a missing password makes
            // GetPasswordPlainText throw before the file is created.
            if (s is PfxSecurityCredential)
            {
                rawkeydata = ((PfxSecurityCredential)s).ExportToPkcs12(GetPasswordPlainText(p.Password));
            }
            else
            {
                rawkeydata = c.Export(X509ContentType.Pfx, GetPasswordPlainText(p.Password));
            }
            // An existing file is not an error: it is logged as a warning and then truncated and
            // rewritten by File.Create.
            if (File.Exists(pfx))
            {
                this.Warning(true, "W4586-26: overwriting credential file " + pfx.Quote() + ".");
            }
            using (Stream sto = File.Create(pfx))
            {
                sto.Write(rawkeydata);
            }
            this.Trace(ShowVerbose, "M4427-03: PFX file " + pfx.Quote() + " was written.");
        }

        private void SaveToStore(X509Certificate2Collection certcol, CredentialParameters p)
        {
            // Without an explicit store name the personal store "MY" is used, in the machine or
            // the current-user location as requested.
            StoreLocation storelocation = p.UseMachineStore ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            string storename = p.StoreName ?? "MY";
            // At least one certificate is required; the first entry in certcol is replaced by the
            // result of ReloadWithPrivateKey(true) before the whole collection is added to the
            // store.
            this.Check(0 < certcol.Count);
            certcol[0] = certcol[0].ReloadWithPrivateKey(true);
            using (X509Store store = new X509Store(storename, storelocation))
            {
                store.Open(OpenFlags.ReadWrite);
                store.AddRange(certcol);
            }
            this.Trace(ShowVerbose, "M4517-11: certificate was written to " + (storelocation.ToString() + "/" + storename).Quote() + ".");
        }

        private void SaveToStore(X509Certificate2 c, CredentialParameters p)
        {
            StoreLocation storelocation = p.UseMachineStore ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            string storename = p.StoreName ?? "MY";
            using (X509Store store = new X509Store(storename, storelocation))
            {
                store.Open(OpenFlags.ReadWrite);
                // Adds just the single certificate, with the same store-location and default-name
                // rules as the collection overload.
                store.Add(c);
            }
            this.Trace(ShowVerbose, "M4517-11: certificate was written to " + (storelocation.ToString() + "/" + storename).Quote() + ".");
        }

        /// <summary>
        /// The exception is captured and rethrown so that the finally block can log the failure
        /// with the original exception while the caller still receives it unchanged. Failure logs
        /// depend on ShowWarnings, which equals ShowVerbose, and success logs depend on
        /// ShowVerbose.
        /// </summary>
        private ISecurityContext? OpenCredentialCached(IEnumerable<X509Certificate2> argcerts)
        {
            Exception? exception = null;
            ISecurityContext? cred = null;
            try
            {
                ICertificateEntry certset = this.Validator.GetCertificateEntry(argcerts);
                // The validator maps the certificates to an entry, and CreateCredential is handed
                // over as the factory that AssociateCredential can call to produce the context.
                cred = certset.AssociateCredential(this.CreateCredential);
            }
            catch (Exception e)
            {
                exception = e;
                throw;
            }
            finally
            {
                if (exception != null)
                {                    
                    if (this.ShowWarnings)
                    {
                        Log.Create(LogSeverity.warning).WithHeader("[" + this.ToString().PadRight(30) + "] E5073-16: PFX credential open failed: " + exception.Message).WithData(argcerts.ToDebugString()).WithExceptionData(exception).WithStackTrace().Submit();
                    }
                }
                else if (this.ShowVerbose)
                {
                    Log.Create(LogSeverity.debug).WithHeader("[" + this.ToString().PadRight(30) + "] Q5073-10: PFX credential " + (cred?.UserName.Quote() ?? "(unknown)") + " open [" + cred + "]:").WithData(argcerts.ToDebugString()).WithData(cred?.ToDebugString()).WithStackTrace().Submit();
                }
            }
            return cred;
        }

        /// <summary>
        /// Builds the credential from the chain, registers it with the base service through
        /// AddCredential, and traces it when verbose tracing is on.
        /// </summary>
        private ISecurityContext CreateCredential(X509Certificate2[] chain)
        {
            PfxSecurityCredential cred = new PfxSecurityCredential(this, chain);
            this.AddCredential(cred);
            bool showverbose = this.ShowVerbose;
            this.Trace(showverbose, "M5073-12: PFX credential " + cred.UserName.Quote() + " created [" + cred + "]:", cred.ToDebugString());
            return cred;
        }

        /// <param name="username">Required username component or <b>null</b>.</param>
        /// <param name="storename">Optional certificate store name (<b>null</b> implies 'MY')</param>
        /// <param name="certhashprefix">Optional SHA1 certficate-hash prefix (of least 6 characters) to identify a unique certificate.</param>
        /// <returns>The security context of the successfully located public certificate (with private key).</returns>
        /// <exception cref="FileNotFoundException"/>
        /// <exception cref="ApplicationException"/>
        private ISecurityContext? TryOpenFromCertStore(string? username, string? storename = null, string? certhashprefix = null, bool usemachinestore = false)
        {
            X509Certificate2? certificate = null;
            X509Certificate2Collection certs;
            List<X509Certificate2> matches = new List<X509Certificate2>();
            // The current-user store is always searched first; the local-machine store is added
            // only when usemachinestore is set.
            storename = storename ?? "MY";
            StoreLocation[] searchorder = usemachinestore ? new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine } : new[] { StoreLocation.CurrentUser };
            foreach (StoreLocation storelocation in searchorder)
            {
                try
                {
                    using (X509Store store = new X509Store(storename, storelocation))
                    {
                        store.Open(OpenFlags.ReadOnly);
                        // A user name searches by subject name, including invalid certificates,
                        // while a hash prefix alone takes every certificate in the store. With
                        // neither, the ArgumentException is caught below as a read failure, so the
                        // call ends in FileNotFoundException.
                        if (!string.IsNullOrEmpty(username))
                        {
                            certs = store.Certificates.Find(X509FindType.FindBySubjectName, username, false);
                        }
                        else if (certhashprefix != null)
                        {
                            certs = store.Certificates;
                        }
                        else
                        {
                            throw new ArgumentException("E4987-08: subject-name or thumbprint argument required.");
                        }
                        foreach (X509Certificate2 c in certs.Cast<X509Certificate2>())
                        {
                            // on LH version we do not use the name as-is, but consider it a prefix that would allow store-local disabmiguation based on thumbprint.
                            // so we have to recheck whether the candidate's formatted name actually matches the argument
                            if (string.IsNullOrEmpty(username) || username == c.ExtractUserName())
                            {
                                matches.Add(c);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failing store is logged and skipped, so an unreadable current-user store
                    // still lets the machine store be searched.
                    this.Warning(true, "W5148-06: read certstore " + storelocation.ToString() + "/" + storename + " failed, ignored:", e);
                }
                // The search stops at the first location with name matches, so a matching
                // certificate in the current-user store hides any in the machine store.
                if (0 < matches.Count)
                {
                    break;
                }
            }

            // early prefix disambiguation, based on arbitrary characters, which is more flexible than all-or-nothing upon exact match
            if (certhashprefix != null)
            {
                // The prefix filter runs after the location loop and ignores case, so "3f" and
                // "3F" select the same certificate. If the user store gave name matches but none
                // fits the prefix, the result is empty and the machine store is not consulted.
                matches = matches.Where(c => c.GetCertHashString().StartsWith(certhashprefix, StringComparison.InvariantCultureIgnoreCase)).ToList();
            }

            // Exactly one candidate must remain. With none the method throws FileNotFoundException
            // naming the searched locations. If two certificates both start with "3F", it throws
            // ApplicationException listing them, and a longer prefix is needed.
            if (1 == matches.Count)
            {
                certificate = matches.First();
            }
            else if (matches.Count == 0)
            {
                throw new FileNotFoundException("E4517-05: certificate was not found in platform keystores (" + searchorder.ToSeparatorList() + ").");
            }
            else
            {
                throw new ApplicationException("E4517-06: certificate specification ambigous, possible candidates: " + matches.Select(c => c.ToPrintableString()).ToSeparatorList());
            }
            // The store certificate goes through OpenCredential, so it takes the same cached path
            // as any other single certificate.
            return this.OpenCredential(certificate);
        }

        private ISecurityContext OpenFromPkcs12Content(byte[] content, IPasswordHandle? hpassword, bool persistkeyset = true)
        {
            X509Certificate2Collection certs;
            X509Certificate2 cert;
            // Null is permitted here, so a missing handle, or one that yields no plain text,
            // passes a null password to the import.
            string? passtext = this.GetPasswordPlainText(hpassword, true);

            // Mono version 5.20.1 does not offer 'default', but parameterless method should work anyway.
            // Documentation says, DefaultKeySet must either be MachineKeySet or UserKeySet, but Machine was used for KeyIsolation.
            // Besides, there is the security ambiguity that persisting a key implies that any other user with write privilege on
            // the specific store is able to delete them.

            const X509KeyStorageFlags KeyStorageFlagsProtected = X509KeyStorageFlags.MachineKeySet
                | X509KeyStorageFlags.Exportable
                | X509KeyStorageFlags.PersistKeySet;

            // Turning off persistence clears only the PersistKeySet bit; MachineKeySet and
            // Exportable stay set either way.
            X509KeyStorageFlags keyflags = persistkeyset ? KeyStorageFlagsProtected : KeyStorageFlagsProtected & ~X509KeyStorageFlags.PersistKeySet;

            certs = new X509Certificate2Collection();           
            // The key storage flags combine MachineKeySet, Exportable and, unless the caller asks
            // not to persist, PersistKeySet, so the private key is kept in the machine key store
            // beyond this call and can be exported again later. Exportable is what lets SaveToFile
            // and ExportForTransfer rewrite the key into a new PFX.
            certs.Import(content, passtext, keyflags);
            // The import must yield at least one certificate, and the first one must carry the
            // private key; later entries are passed on as further certificates without this check.
            this.Check(0 < certs.Count, "E4680-32: key container does not contain any certificates.");
            cert = certs[0];
            this.Check(cert.HasPrivateKey, "E4680-33: certificate private-key required.");

            return this.OpenCredentialCached(certs.Cast<X509Certificate2>());
        }

        /// <summary>
        /// Get the plain-text password of a password handle.
        /// If the association does not exist, or if the password is null after successful password query, an exception is thrown
        /// unless the plaintext value <c>null</c> is explicitely permitted.
        /// </summary>
        /// <param name="hpwd"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"/>
        private string? GetPasswordPlainText(IPasswordHandle? hpwd, bool canbenull = false)
        {
            // The result is null when hpwd is null. When no plain text is found and canbenull is
            // false, NotSupportedException is thrown instead.
            bool found = false;
            string? plaintext = null;
            if (hpwd != null && hpwd.GetPlainText(out plaintext))
            {
                found = true;
            }
            if (!found && !canbenull)
            {
                throw new NotSupportedException("E4661-11: password unavailable.");
            }
            return plaintext;
        }

        /// <summary>
        /// Only PfxSecurityCredential contexts can be exported, and null parameters are replaced by
        /// defaults. Because the method is async, the null and unsupported-type exceptions reach
        /// the caller through the returned task rather than at the call.
        /// </summary>
        async Task<byte[]?> ISecurityTransfer.Export(ISecurityContext context, SecurityExportParameters? parameters)
        {
            byte[]? dataout;
            if (context is PfxSecurityCredential)
            {
                parameters = parameters ?? new SecurityExportParameters();                
                dataout = await ((PfxSecurityCredential)context).ExportForTransfer(parameters);
            }
            else
            {
                if (context == null)
                {
                    throw new ArgumentNullException(nameof(context));
                }
                throw new ArgumentException("E4586-08: credential argument [" + context?.ToString() + "] was not supported.");
            }
            return dataout;
        }

        /// <summary>
        /// The load runs synchronously, so its exceptions are thrown directly from this call
        /// instead of through the task, and the key set is persisted by default.
        /// </summary>
        Task<ISecurityContext?> ISecurityTransfer.Import(SecurityImportParameters parameters)
        {
            ISecurityContext? context = this.Load(parameters.Content, parameters.Password);
            return Task.FromResult(context);
        }

        /// <summary>
        /// This member and the three below forward to TrustedRootsManager, so trust answers come
        /// from the shared root-certificate instance and not from this instance's TrustedRoots.
        /// </summary>
        ICertificateCache ICertificateTrustManager.Cache => this.TrustedRootsManager.Cache;

        IEnumerable<X509Certificate2> ICertificateTrustManager.TryGetRootCertificate(X500DistinguishedName dn)
        {
            return this.TrustedRootsManager.TryGetRootCertificate(dn);
        }

        bool ICertificateTrustManager.IsRootCertificate(X509Certificate2 cert)
        {
            return this.TrustedRootsManager.IsRootCertificate(cert);
        }

        IEnumerable<X509Certificate2> ICertificateTrustManager.RootCertificates => this.TrustedRootsManager.RootCertificates;
    }
}
