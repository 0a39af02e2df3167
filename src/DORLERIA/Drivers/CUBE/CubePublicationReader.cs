/*
 * Pages through the attachments of one anchor key by sending queries and moving a time cursor.
 * With Forward set, After is advanced; otherwise Before is moved back. Each ReadNext call turns
 * the returned attachments into publication records. It converts all attachments concurrently, and
 * within each one it wraps every signature and awaits the driver's validation of it.
 */
using System;
using System.Security;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Security;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Xml.XPath;
using Security.Context;
using Newtonsoft.Json;
using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Security;
using Common;
using DORLERIA.Security;
using DORLERIA.Drivers.CUBE.Abstract;
using DORLERIA.Drivers.CUBE.Data;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;

namespace DORLERIA.Drivers.CUBE
{
    internal class CubePublicationReader : IPublicationEnumerator
    {
        public byte[] AnchorKey { get; }
        public DateTime After { get; set; }
        public DateTime Before { get; set; }
        protected IBRIRORIOClient Client
        {
            get
            {
                return Driver.Client;
            }
        } // Client

        public string ContentType { get; set; }

        private CubeRepositoryDriver Driver { get; }
        public bool Forward { get; set; }
        private ICertificateResolver Resolver { get; }

        public CubePublicationReader(CubeRepositoryDriver driver, ICertificateResolver resolver, byte[] anchorkey, string contenttype)
        {
            Driver = driver;
            AnchorKey = anchorkey;
            ContentType = contenttype;
            Resolver = resolver;
        } // CubePublicationReader

        /// <summary>
        /// Example of the cursor in a forward read that returns attachments inserted at 10:00 and
        /// 10:05: After becomes 10:05 for the next call. An empty page sets After to
        /// DateTime.MaxValue, or in a backward read sets Before to DateTime.MinValue.
        /// </summary>
        public async Task<PublicationRecord[]> ReadNext(int chunksize = 0)
        {
            QueryRequest query =
                new ()
                {
                    AnchorKey = AnchorKey,
                    Parameters = new ()
                    {
                        Fetch = chunksize,
                        ContentType = ContentType,
                        Direction = Forward ? QueryDirection.Forward : QueryDirection.Backward,
                        After = After,
                        Before = Before
                    }
                }; // QueryRequest

            QueryResponse response;
            response = await Client.Query(query);

            // A null Attachments list is treated as an empty page.
            List<AttachResult> attachments = response.Attachments ?? new List<AttachResult>();
            // Task.WhenAll keeps the input order. QualifyPublication yields each record unchanged,
            // so the result has one record per attachment.
            PublicationRecord[] result = (await Task.WhenAll(attachments.Select(ConvertPublication))).SelectMany(QualifyPublication).ToArray();

            if (Forward)
                After = attachments.LastOrDefault()?.InsertTime ?? DateTime.MaxValue;
            else
                Before = attachments.LastOrDefault()?.UpdateTime ?? DateTime.MinValue;

            return result;
        } // ReadNext

        private async Task<PublicationRecord> ConvertPublication(AttachResult e)
        {
            var result = new PublicationRecord()
            {
                AnchorKey = AnchorKey,
                RepositoryLocation = Client.Location,
                PublicationTime = e.InsertTime,
                ContentIndex = e.ContentIndex,
                ContentType = e.ContentType,
                ContentKey = e.ContentKey,
                Content = e.Content,
            }; // PublicationRecord

            // Signatures are converted concurrently, and the list follows the attachment's
            // signature order.
            IEnumerable<Task<PublicationSignature>> signchain = e.Signatures.Select(u => ConvertSignature(e, u));
            result.Signatures = (await Task.WhenAll(signchain)).ToList();
            return result;
        } // ConvertPublication

        private IEnumerable<PublicationRecord> QualifyPublication(PublicationRecord argument)
        {
            yield return argument;
        } // QualifyPublication

        private async Task<PublicationSignature> ConvertSignature(AttachResult attachment, AttachmentSignature signature)
        {
            // OriginalData keeps the anchor key, the attachment and the raw signature, so
            // validation has everything the signature covers.
            var result = new PublicationSignature()
            {
                UserName = signature.UserName,
                OriginalData = new CubeSignatureData()
                {
                    AnchorKey = this.AnchorKey,
                    Attachment = attachment,
                    Signature = signature,
                }
            }; // result

            // Validation is delegated to the driver, using the resolver supplied at construction,
            // and the record is returned only after it completes.
            await Driver.ValidateSignature(result, Resolver);
            return result;
        } // ConvertSignature

        private bool ValidateSignature(byte[] anchorKey, AttachResult attachment, AttachmentSignature signature, ISecurityContext signercontext)
        {
            var signer = new CubeAttachmentSigner(signercontext);
            var signable = new AttachmentToBeSigned(AnchorKey, attachment);
            var signatureFormatter = new AttachmentSignatureFormatter(signer);
            return signatureFormatter.VerifySignature(signable, signature);
        } // ValidateSignature
    } // CubePublicationReader
} // DORLERIA.Drivers.CUBE
