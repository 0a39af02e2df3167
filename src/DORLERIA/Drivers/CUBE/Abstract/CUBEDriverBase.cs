/*
 * Base for drivers that reach a repository location through a lazily created client, and that
 * share a security context, access tokens, attachment-signing helpers and logging. The security
 * context and signer are resolved once, on first use. The client and token holders are built in
 * InvalidateClient, which the constructor calls and subclasses can call again to get a fresh
 * client on the next access. The client is created with the driver itself as its last argument,
 * and the driver also implements IAccessTokenFactory, acquiring a token for the security context's
 * user on each request.
 */
using DORLERIA.Diagnostics;
using DORLERIA.Drivers.CUBE.Data;
using DORLERIA.Exceptions;
using DORLERIA.Repositories;
using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Security;
using Common;
using global::Security.Context;
using global::Security.OAuth;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace DORLERIA.Drivers.CUBE.Abstract
{
    public abstract class CubeDriverBase: IServiceProvider, DRATAVEL.Security.IAccessTokenFactory
    {   
        /// <summary>
        /// Process-wide default read by UseWebSocket; a change affects clients created after it,
        /// while an already created client keeps its transport.
        /// </summary>
        public static Boolean UseWebSocketDefault = true;

        /// <summary>
        /// Not readonly: InvalidateClient swaps in a new Lazy, so the next Client access builds a
        /// new client through ValidateClient.
        /// </summary>
        private Lazy<DRATAVEL.IBRIRORIOClient> _client;
        private readonly Lazy<ISecurityContext?> _security;
        private readonly Lazy<IAttachmentSigner?> _signer;
        private Lazy<Task<string?>> _token;
        /// <summary>
        /// Counter shared by all driver instances; Interlocked.Increment gives concurrent
        /// constructors distinct IDs starting at 1.
        /// </summary>
        private static int _seed = 0;

        internal DRATAVEL.IBRIRORIOClient Client => _client.Value;
        internal int ID { get; }
        public string Location { get; }
        internal RepositoryDriverParameters Parameters { get; }
        protected string Protocol { get; }
        public ISecurityContext? Security => _security.Value;
        public string UserName => Security?.UserName ?? "anonymous";
        protected virtual bool UseWebSocket => UseWebSocketDefault;
        public CubeDriverBase(RepositoryDriverParameters parameters)
        {
            ID = Interlocked.Increment(ref _seed);     

            Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
            Location = parameters.Location ?? throw new ArgumentNullException(nameof(Location));
            Protocol = Location.Split(':').FirstOrDefault();

            _security = new Lazy<ISecurityContext?>(ValidateSecurity);
            _signer = new Lazy<IAttachmentSigner?>(ValidateSigner);

            // Only sets up the client and token holders; nothing connects until Client is first
            // read.
            InvalidateClient();
        }

        /// <summary>
        /// Verbose is on when either the IO trace flag or this class's trace is enabled;
        /// ShowWarnings also turns on with the warnings flag.
        /// </summary>
        protected virtual Boolean Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIACubeDriverIOTraceFlag)) || ClassTrace.IsTraceEnabled(typeof(CubeDriverBase));
        protected virtual Boolean ShowWarnings => this.Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIAWarningsTraceFlag));
        public override string ToString()
        {
            return GetType().Name + "(" + ID + ")";
        }
        /// <summary>
        /// Logs at debug severity; the header pads the driver's ToString, e.g. "MyDriver(3)",
        /// left-aligned to 30 characters before the message.
        /// </summary>
        protected void Trace(Boolean condition, string message, params object[] data)
        {
            if (condition)
            {
                Trace(true, LogSeverity.debug, message, data);
            }
        }
        protected void Trace(Boolean condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Common.Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }
        /// <summary>
        /// Callers pass the condition, such as ShowWarnings; when it is true the message is logged
        /// at warning severity.
        /// </summary>
        protected void Warning(Boolean condition, string message, params object[] data)
        {
            if (condition)
            {
                Common.Log.Create(LogSeverity.warning)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }
        protected void InvalidateClient() {
            _client = new Lazy<DRATAVEL.IBRIRORIOClient>(ValidateClient);
            _token = new Lazy<Task<string?>>(ValidateToken);
        }
        private ISecurityContext? ValidateSecurity()
        {
            return Parameters.Security;
        }
        /// <summary>
        /// Each call starts a fresh ValidateToken run.
        /// </summary>
        Task<string?> DRATAVEL.Security.IAccessTokenFactory.GetToken()
        {
            return this.ValidateToken();
        }

        /// <summary>
        /// Without a security context the result is null and no token is used. With one, a token is
        /// requested for the context's user name against Location, together with a callback that
        /// returns the context's certificate, and any failure becomes a RepositoryConnectException.
        /// </summary>
        private async Task<string?> ValidateToken()
        {
            string? result;

            if (this.Security != null)
            {
                try
                {
                    AccessToken? token = await AccessTokenManager.AcquireTokenAsync(new TokenRequest() { UserName = this.Security.UserName, URI = Location }, (uri, upn) => this.Security.GetX509Certificate2(false));
                    this.Trace(this.Verbose, "M4367-10: using access-token [" + token + "].");
                    result = token.access_token;
                }
                catch (Exception x)
                {
                    throw new RepositoryConnectException("E4639-04: repository " + Location.Quote() + " authentication failed.", x);
                }
            }
            else
            {
                this.Trace(this.Verbose, "M4367-11: access-token NOT available.");
                result = null;
            }
            return result;
        }
        /// <summary>
        /// Runs once per Lazy created in InvalidateClient and passes this driver as the last
        /// argument, the same object that serves as IAccessTokenFactory.
        /// </summary>
        private IBRIRORIOClient ValidateClient()
        {            
            IBRIRORIOClient result = CubeClientFactory.CreateClient(this.Location, this.Security, this.UseWebSocket, this);

            this.Trace(this.Verbose,
                "M4689-10: DORLERIA using CUBE client [" + result + "]"
                + (this.Security != null ? " security " + this.Security.UserName.Quote() : "")
                + " protocol " + (this.UseWebSocket ? "web-sockets" : "http")
                + ".");

            return result;
        }
        /// <summary>
        /// Without a security context there is no signer.
        /// </summary>
        private IAttachmentSigner? ValidateSigner()
        {   
            return this.Security is not null ? new CubeAttachmentSigner(this.Security) : null;
        }    
        /// <summary>
        /// Returns this driver for any type it can be assigned to (its own class, a base class or
        /// an implemented interface) and null otherwise.
        /// </summary>
        public virtual object GetService(Type stype)
        {   
            return stype.IsAssignableFrom(this.GetType()) ? this : null;
        }
        protected AttachmentSignature ComputeAttachmentSignature(byte[] anchorkey, AttachParameters insert, ISecurityContext attachmentsigner)
        {
            return attachmentsigner.ComputeAttachmentSignature(anchorkey, insert);
        }
        /// <summary>
        /// Builds a verifier around a signer for the given context and checks the stored signature
        /// against the anchor key and attach result held in sigdat.
        /// </summary>
        protected bool ValidateSignature(CubeSignatureData sigdat, ISecurityContext signercontext)
        {
            AttachmentSignatureFormatter validator = new AttachmentSignatureFormatter(new CubeAttachmentSigner(signercontext));
            AttachmentToBeSigned attachment = new AttachmentToBeSigned(sigdat.AnchorKey, sigdat.Attachment);
            return validator.VerifySignature(attachment, sigdat.Signature);
        }
        /// <summary>
        /// A trusted name is copied together with its key identifier; any other name is parsed as a
        /// qualified user name, and the parsed result replaces the empty reference.
        /// </summary>
        protected static SignerReference GetSignerReference(ISecurityContext security)
        {
            SignerReference result = new SignerReference();
            if (security.IsTrustedName)
            {
                result.UserName = security.UserName;
                result.KeyIdentifier = security.KeyIdentifier;
            }
            else
            {
                result = QualifiedUserNameConverter.Parse(security.UserName);
            }
            return result;
        }
    }
}
