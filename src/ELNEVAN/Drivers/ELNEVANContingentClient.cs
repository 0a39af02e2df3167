/*
 * Implements the client interface on top of an IContingentClientNode. Each public call builds one
 * consensus operation, runs it through Node.Execute and turns the operation's output into the
 * interface's response type. Byte-array keys become ConsensusKey values through
 * ConsensusKeyFactory. The security context is built lazily, once, from the certificate passed at
 * construction, and is null when none was given. Attach, Query, Status and Control pass that
 * context to their operations; Get and Put do not set it.
 */
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Utilities;

using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Security;

using Common;

using System;
using System.Runtime;
using Common.Data;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Factory;
using System.Security.Cryptography.X509Certificates;

namespace ELNEVAN.Drivers
{
    /// <summary>
    /// CLI interface implmentation using an <c>IContingentClientNode</c>.
    /// </summary>
    public partial class ELNEVANContingentClient : IBRIRORIOClient, IDisposable
    {
        /// <summary>
        /// Lazy runs ValidateSecurityContext on first access to Security and reuses the result
        /// afterwards; its default mode lets only one thread run the factory.
        /// </summary>
        private readonly Lazy<IClientSecurityContext> _security;

        public IAccessTokenFactory TokenFactory { get; set; }

        public string Location { get; set; }

        public bool UseWebSocket { get; set; }

        protected IContingentClientNode Node { get; }

        /// <summary>
        /// Client credential assigned directly to the driver.
        /// </summary>
        public X509Certificate2 UserCredential { get; }

        /// <summary>
        /// Security context built from the client credential assigned to the driver, 
        /// or null if no credential is assigned.
        /// </summary>
        public IClientSecurityContext Security => _security.Value;

        public object? Credential { get; set; }

        /// <summary>
        /// Initializes new instance.
        /// </summary>
        /// <param name="node">Contingent client.</param>
        /// <exception cref="ArgumentNullException">Client missing.</exception>
        internal ELNEVANContingentClient(IContingentClientNode node, X509Certificate2? cred)
        {
            // A node is required; the credential may be null, which leaves Security null.
            this.Node = node ?? throw new ArgumentNullException(nameof(node));
            this.UserCredential = cred;
            this._security = new(ValidateSecurityContext);
        }

        IClientSecurityContext ValidateSecurityContext()
        {
            // With no credential, null is returned and passed on as each operation's Security.
            return UserCredential is not null ? new ClientSecurityContext(UserCredential) : null;
        }

        public void Dispose()
        { }
        
        /// <summary>
        /// Runs one AttachOperation per parameter, one after another. Failures are collected
        /// instead of thrown at once. If any failed, an AggregateException is thrown after all
        /// parameters are tried, and the successful results are not returned. For example, with
        /// three parameters where the second fails, three attaches run and the caller gets one
        /// inner exception and no response.
        /// </summary>
        public async Task<AttachResponse> Attach(byte[] anchorkey, params AttachParameters[] parameters)
        {
            List<Exception> errors = new();
            ConsensusKey key;
            AttachResponse responses;

            key = ConsensusKeyFactory.FromBytes(anchorkey);
            responses = new AttachResponse();
            responses.AnchorKey = anchorkey;
            responses.Results = new List<AttachResult>();

            foreach (AttachParameters parameter in parameters)
            {
                AttachOperation operation;
                BRIVOTEC.Consensus.Messages.AttachMessage? response;

                using (operation = new AttachOperation(key, parameter))
                { 
                    operation.Security = this.Security;
                    await this.Node.Execute(operation);
                    response = operation.AttachResponse;
                    if (response == null) { errors.Add(new ApplicationException("E4769-14: attach response not received.")); continue; }
                    // Exactly one result is expected per operation; zero or several count as an
                    // incomplete response.
                    if ((response.Results?.Count ?? 0) != 1) { errors.Add(new ApplicationException("E4771-01: attach response incomplete.")); continue; }
                    var result = response.Results.First();
                    if (result.Disposition == AttachDisposition.Failed)
                    {
                        // The result's own error text is used when present, otherwise a fixed
                        // message.
                        string errmsg = result.ErrorMessage ?? "E4771-02: attach result unspecified error.";
                        errors.Add(new ApplicationException(errmsg)); continue;
                    }
                    responses.Results.Add(result);
                }
            }

            if (0 < errors.Count) throw new AggregateException(errors);

            return responses;
        }

        public async Task<Stream> Get(byte[] streamkey, object? parameter = null)
        {
            GetOperation operation;
            MemoryStream output;
            byte[] bytekey;
            ConsensusKey key;
            
            bytekey = streamkey;
            key = ConsensusKeyFactory.FromBytes(bytekey);

            // The memory stream is given to the operation as the target for the content and is
            // returned after the operation is disposed; the stream itself stays open.
            using (operation = new GetOperation(key))
            {
                output = new MemoryStream();
                operation.Content = output;
                await this.Node.Execute(operation);
            }

            return output;
        }

        public async Task<byte[]> Put(Stream source, PutParameters? parameter = null)
        {
            PutOperation operation;
            ConsensusKey key;

            // The key is the SHA-256 of the whole stream, so identical content always gives the
            // same key. The source must be seekable, because hashing reads to the end. That is why
            // the position is reset again before the upload.
            source.Position = 0;
            key = ConsensusKeyFactory.FromBytes(source.ToSHA256());

            source.Position = 0;
            using (operation = new PutOperation(key))
            {
                operation.ContentSource = source;
                await this.Node.Execute(operation);
            }

            // Key is read after the using block has disposed the operation.
            return operation.Key.Bytes;
        }

        public async Task<QueryResponse> Query(QueryRequest request)
        {
            QueryResponse result;
            ConsensusKey key;

            key = ConsensusKeyFactory.FromBytes(request.AnchorKey);
            using (var query = new BRIVOTEC.Consensus.Client.Operations.QueryOperation(key))
            {
                query.Security = this.Security;
                await this.Node.Execute(query);
                result = new QueryResponse();
                result.AnchorKey = request.AnchorKey;
                // The response echoes the request's anchor key and takes the attachments from the
                // operation's query response.
                result.Attachments = query.QueryResponse.Attachments;
            }

            return result;
        }

        public async Task<StatusResponse> Status(StatusRequest? request = null)
        {
            StatusOperation operation;

            operation = new StatusOperation();
            operation.Security = this.Security;
            await this.Node.Execute(operation);

            // Returns the first status response, or null when the operation produced none.
            return operation.Responses.FirstOrDefault();
        }

        public async Task<ControlResponse> Control(ControlRequest request)
        {
            ControlResponse result;

            using (var control = new ControlOperation())
            { 
                control.Security = this.Security;
                control.Action = request.Action;
                await this.Node.Execute(control);
                result = new ControlResponse();
                result.ContentType = control.OutputContentType;
                // Content gets a copy of the operation's output bytes, together with the content
                // type the operation reported.
                result.Content = control.Output.ToArray();
            }

            return result;
        }
    }
}
