/*
 * Decodes publication records into publication objects according to their content type: change
 * sets, collection manifests, or manifest headers. Change-set content may be unprotected either
 * with a fixed protection or with one obtained from a source function by key identifier; the two
 * constructors set one or the other. Any failure inside Decode is logged as a warning and rethrown
 * wrapped in PublicationDecodingException. Decoded objects get the record's publication time and,
 * for headers, its signatures and content key.
 */
using System;
using DORLERIA.Exceptions;
using DORLERIA.Replication.Data;
using DORLERIA.Publications.Data;
using Common;
using Security.Interfaces;
using DORLERIA.Security.Data;
using DORLERIA.Security;

namespace DORLERIA.Replication.Converters
{
    public class PublicationEncoder
    {
        ISecurityProtocolProtection Protection { get; }
        Func<string, ISecurityProtocolProtection> ProtectionSource { get; }

        /// <summary>
        /// Protection stays null with this constructor, so the source is consulted for each wrapped
        /// change set by its key identifier.
        /// </summary>
        public PublicationEncoder
          (
            Func<string, ISecurityProtocolProtection> protectionsource
          )
        {
            ProtectionSource = protectionsource;
        }

        /// <summary>
        /// Called with no argument, neither protection nor source is set, and a wrapped change set
        /// then fails with ProtectionKeyUnavailableException.
        /// </summary>
        public PublicationEncoder
          (
            ISecurityProtocolProtection protection = null
          )
        {
            Protection  = protection;
        }

        public object Decode(PublicationRecord record)
        {
            object publication;
            // The try also covers the unsupported content-type ArgumentException, so callers see
            // every failure as PublicationDecodingException.
            try
            {
                switch (record.ContentType)
                {
                    case "x-application/aonrpl-4271-07-03":
                        publication = DecodeChangeSetPublication(record);
                        break;
                    case "x-application/aonrpl-4271-07-01":
                        publication = DecodeCollectionManifest(record.Content, record.PublicationTime);
                        break;
                    case "x-application/colsec-4394-10-01":
                    case "x-application/pub-4381-20-02":
                    case "x-application/pub-4381-20-01":
                    case "x-application/pub-4504-17-repository":
                    case "x-application/message-4530-05":
                    case "quasadex/group-cert-4535-09":
                        publication = DecodeManifest(record);
                        break;
                    default:
                        throw new ArgumentException("E4367-15: DORLERIA publication content-type " + record.ContentType.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
                }
            }
            catch (Exception e)
            {
                // The record and the exception are logged before wrapping, so the failing input is
                // kept even when the caller discards the exception.
                Log.CreateWarning().WithHeader("E4401-02: publication decoding error:").WithFormattedData(record).WithExceptionData(e).Submit();
                
                throw new PublicationDecodingException("E4401-02: publication decoding error.", e);
            }

            return publication;
        }

        public T Decode<T>(PublicationRecord record)
        {
            object result = Decode(record);
            // A null result fails the type test and also ends in ApplicationException.
            if (result is T)
            {
                return (T)result;
            }
            throw new ApplicationException("E4369-10: DORLERIA unexpected [" + result + "].");
        }

        private CollectionManifestPublication DecodeCollectionManifest
          (
            byte[] content, 
            DateTime ptime
          )
        {
            CollectionManifestPublication manifest = Serializer.DeserializeFromBuffer<CollectionManifestPublication>(content);

            // The record's publication time replaces whatever the serialized manifest carried.
            manifest.PublicationTime = ptime;

            return manifest;
        }

        private ChangeSetPublication DecodeChangeSetPublication(PublicationRecord record)
        {
            byte[] content = record.Content;

            //  Get the protected publication.
            ProtectedPublication ppub = Serializer.DeserializeFromBuffer<object>(content) as ProtectedPublication;

            if (ppub != null)
            {
                //  Publications with changesets are protected.
                ISecurityProtocolProtection prot = Protection ?? ProtectionSource?.Invoke(ppub.KeyIdentifier);

                if (prot == null)
                {
                    throw new ProtectionKeyUnavailableException("E4539-07: protection key " + ppub.KeyIdentifier + "  unavailable.");
                }

                // After this, content holds the unwrapped bytes, which are deserialized below as a
                // ChangeSetPublication.
                content = prot.UnProtect(ppub.ProtectedContent);
            }

            // When a fixed Protection is set, bare content is unprotected with it here, so it is
            // applied once for both wrapped and bare publications.
            if (ppub == null && Protection != null)
            {
                content = Protection.UnProtect(content);
            }

            ChangeSetPublication changeSet = 
              Serializer.DeserializeFromBuffer<ChangeSetPublication>(content);

            // The content type is copied as well, so the caller can tell which change-set format
            // the record had.
            changeSet.PublicationTime = record.PublicationTime;
            changeSet.ContentType = record.ContentType;

            return changeSet;
        }

        public PublicationManifestHeader DecodeManifest(PublicationRecord record)
        {
            object rval = Serializer.DeserializeFromBuffer<object>(record.Content);

            ProtectedPublication ppub = rval as ProtectedPublication;

            if (ppub != null)
            {
                if (ppub.KeySource != null)
                {
                    // Blocks on the cache lookup and, below, on the unprotect call until they
                    // complete.
                    IPublicationProtection pp = DORLERIACryptogramCache.Lookup(ppub.KeySource).Result;

                    if (pp != null)
                    {
                        rval = Serializer.DeserializeFromBuffer<object>(pp.UnProtectContent(ppub.ProtectedContent).Result);
                    }
                    else
                    {
                        throw new CryptogramProtectedException("E5000-16: unable to decrypt cryptogram.");
                    }
                }
                else
                {
                    throw new NotSupportedException("E5000-13: TODO: unprotect protected publication.");
                }
            }

            PublicationManifestHeader header =
                rval as PublicationManifestHeader;
            
            // A null or non-header result is rejected here, before any of the record fields are
            // copied.
            if (!(rval is PublicationManifestHeader))
            {
                throw new ArgumentException("E5000-14: expected publication-manifest header.");
            }

            // The header keeps its source record together with the record's signatures,
            // publication time and content key.
            header.Record               = record;
            header.Signatures           = record.Signatures;
            header.PublicationTime      = record.PublicationTime;
            header.ContentKey           = record.ContentKey;

            return header;
        }

        /// <summary>
        /// Each access creates a new serializer instance.
        /// </summary>
        public static ReplicationDataSerializer Serializer => new ReplicationDataSerializer();
            
        
    }
}
