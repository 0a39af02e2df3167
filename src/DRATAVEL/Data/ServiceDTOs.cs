using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using DRATAVEL.Exceptions;
using Security.Context;

namespace DRATAVEL.Data
{
   /// <summary>
   /// Represents the parameters of a backup record.
   /// </summary>
   public class BackupParameters
   {
      /// <summary>
      /// Gets or sets the label used to identify the repository backup.
      /// </summary>
      public string BackupLabel;
      /// <summary>
      /// Gets or sets the operational status of the backup.
      /// </summary>
      public BackupDisposition Disposition;
      /// <summary>
      /// Gets or sets the URIs from which backups can be found.
      /// </summary>
      public string MediaURI;
      /// <summary>
      /// Gets or sets the timestamp.
      /// </summary>
      public DateTime Timestamp;
   }

   /// <summary>
   /// Represents a record that describes a backup for a CUBE repository.
   /// Provides both the operator/SRO metadata for the backup as well as the 
   /// backup source URL.
   /// </summary>
   public class BackupStatus
   {
      /// <summary>
      /// Gets or sets an integer identifier that uniquely identifies a backup record on the responding server.
      /// </summary>
      public int BackupID;
      /// <summary>
      /// Gets or sets the label used to identify the repository backup, e.g. "full nightly backup", or 
      /// "end of year archive".
      /// </summary>
      public string BackupLabel;
      /// <summary>
      /// Gets or sets the URIs (complete with protocol) from which backups can be found, each seperated by
      /// white space.
      /// </summary>
      public string MediaURI;
      /// <summary>
      /// Gets or sets an enumeration that represents the operational status of the backup.
      /// </summary>
      public BackupDisposition Disposition;
      /// <summary>
      /// Gets the time at which the backup metadata was created.
      /// </summary>
      public DateTime CreatedTime;
      /// <summary>
      /// Gets the time at which the backup metadata was last modified.
      /// </summary>
      public DateTime ModifiedTime;
      /// <summary>
      /// Gets or sets any additional text that needs to be attached to the backup metadata.
      /// </summary>
      public string BackupParameters;
   }

   /// <summary>
   /// Represents the status of a certificate.
   /// </summary>
   public class CertificateStatus
   {
      /// <summary>
      /// Gets or sets the certificate identifier.
      /// </summary>
      public int CertificateID;
      /// <summary>
      /// Gets or sets the key identifier.
      /// </summary>
      public string KeyIdentifier;
   }

   /// <summary>
   /// Represents a configuration request.
   /// </summary>
   public class ConfigurationRequest
   {
      /// <summary>
      /// Gets or sets the timestamp.
      /// </summary>
      public DateTime Timestamp;
      /// <summary>
      /// Gets or sets the configuration action.
      /// </summary>
      public ConfigurationAction Action;
      /// <summary>
      /// Gets or sets the first argument.
      /// </summary>
      public int Argument1;
      /// <summary>
      /// Gets or sets the second argument as a string.
      /// </summary>
      public string Argument2S;
      /// <summary>
      /// Gets or sets the second argument as a key.
      /// </summary>
      public byte[] Argument2Key;
   }

   /// <summary>
   /// Represents a configuration response.
   /// </summary>
   public class ConfigurationResponse
   {
      /// <summary>
      /// Gets or sets the response items.
      /// </summary>
      public List<object> Items;
   }

   /// <summary>
   /// Represents the content information returned as part of the
   /// ConsistencyReport.
   /// </summary>
   public class ConsensusReplicationStatus
   {
      /// <summary>
      /// Gets or sets a value that uniquely identifies the consensus replication entry.
      /// This is the stream key (in DLNA format) of the content that was replicated.
      /// </summary>
      public byte[] ConsensusKey;

      /// <summary>
      /// Gets or sets a value that indicates the time at which the information for the
      /// comparison was last modified.
      /// </summary>
      public DateTime LastModified;
   }

   /// <summary>
   /// ContentBinding.
   /// </summary>
   public class ContentBinding
   {
      /// <summary>
      /// Gets or sets the content key.
      /// </summary>
      public byte[] ContentKey;
      /// <summary>
      /// Gets or sets the container id.
      /// </summary>
      public int ContainerID;
      /// <summary>
      /// Gets or sets the container URI.
      /// </summary>
      public string ContainerURI;
      /// <summary>
      /// Gets or sets the inserted time.
      /// </summary>
      public DateTime InsertedTime;
   }

   /// <summary>
   /// Represents a collection of container metadata.
   /// </summary>
   public class ContentContainerCollection
   {
      /// <summary>
      /// Gets or sets the individual container items.
      /// </summary>
      public List<ContentContainerStatus> Containers;
   }


   /// <summary>
   /// Represents metadata about a CUBE server content container.
   /// </summary>
   public class ContentContainerStatus
   {
      /// <summary>
      /// Gets or sets the type of the container.
      /// </summary>
      public ContentContainerKind Kind;
      /// <summary>
      /// Gets or sets the container node URI.
      /// </summary>
      public string ContainerURI;
      /// <summary>
      /// Gets or sets the local path.
      /// </summary>
      public string LocalPath;
      /// <summary>
      /// Gets or sets the created time.
      /// </summary>
      public DateTime CreatedTime;
      /// <summary>
      /// Gets or sets the modified time.
      /// </summary>
      public DateTime ModifiedTime;
   }

   /// <summary>
   /// Content Status.
   /// </summary>
   public class ContentStatus
   {
      /// <summary>
      /// Gets or sets the content ID.
      /// </summary>
      public int ContentID; // Data primary key of the unit's content table
      /// <summary>
      /// Gets or sets the content key.
      /// </summary>
      public byte[] ContentKey;
      /// <summary>
      /// Gets or sets the length of the content.
      /// </summary>
      public long ContentLength;
      /// <summary>
      /// Gets or sets whether this has content.
      /// </summary>
      public bool HasContent;
      /// <summary>
      /// Gets or sets the local state of the content.
      /// </summary>
      public int LocalState;
      /// <summary>
      /// Gets or sets the content bindings.
      /// </summary>
      public List<ContentBinding> Bindings;
      /// <summary>
      /// Gets or sets the retention status.
      /// </summary>
      public List<RetentionStatus> Retentions;
   }

   /// <summary>
   /// Wrapper class to hold the content status collections.
   /// </summary>
   public class ContentStatusCollection
   {
      /// <summary>
      /// Gets or sets the contents.
      /// </summary>
      public List<ContentStatus> Contents;
      /// <summary>
      /// Gets or sets the last key.
      /// </summary>
      public int LastKey;
   }

   /// <summary>
   /// Represents the outcome of a content container tracking sweep.
   /// </summary>
   public class ContentTrackerSummary
   {
      /// <summary>
      /// Gets or sets the number of content streams matching the replication criteria.
      /// </summary>
      public int NumberOfStreams;
      /// <summary>
      /// Gets or sets the container targets that have been assessed as a result of the sweep.
      /// </summary>
      public int NumberOfContainers;
      /// <summary>
      /// Gets or sets the number of container targets that were missing a requested 
      /// stream. 
      /// </summary>
      public int NumberOfMissingStreams;
   }

   /// <summary>
   /// Represents a control request.
   /// </summary>
   public class ControlRequest
   {
      /// <summary>
      /// Gets or sets the control action.
      /// </summary>
      public string Action;
   }

   /// <summary>
   /// Represents a control response.
   /// </summary>
   public class ControlResponse
   {
      /// <summary>
      /// Gets or sets the content type of the response content.
      /// </summary>
      public string ContentType;
      /// <summary>
      /// Gets or sets the response content.
      /// </summary>
      public byte[] Content;
   }

   /// <summary>
   /// Represents a DELETE request.
   /// </summary>
   public class DeleteRequest
   {
      /// <summary>
      /// Gets or sets the key of the content to be deleted.
      /// </summary>
      public byte[] ContentKey;
      /// <summary>
      /// Gets or sets the list of retention parameters.
      /// </summary>
      public List<RetentionParameters> Retention;
   }

   /// <summary>
   /// Represents the outcome of a DELETE operation.
   /// </summary>
   public class DeleteResponse
   {
   }
   /// <summary>
   /// Provides DTO support for the protocol ERROR element.
   /// </summary>
   public class ErrorIndication
   {
      /// <summary>
      /// Gets or sets the error message string.
      /// </summary>
      public string ErrorMessage;
      /// <summary>
      /// Gets or sets the protocol status code associated with the error.
      /// </summary>
      public ErrorStatusCode StatusCode;
   }



   /// <summary>
   /// Provides parameters for the GET operation.
   /// </summary>
   public class GetParameters
   {
      /// <summary>
      /// Gets or sets a value that represents the unique identifier for the content that is to be
      /// retrieved. 
      /// </summary>
      public byte[] ContentKey;
   }
   /// <summary>
   /// Represents a CUBE GET request.
   /// </summary>
   public class GetRequest
   {
      /// <summary>
      /// Gets or sets the GET parameters.
      /// </summary>
      public GetParameters Parameters;
   }
   /// <summary>
   /// DTO carrier class that return the contents of CUBE content envelopes,
   /// i.e. the HTTP wrapper around CUBE stream content.
   /// </summary>
   public class GetResponse
   {
      /// <summary>
      /// Gets or sets the content stream. This member is not serialized.
      /// </summary>
      [NonSerialized]
      public Stream Content;
   }

   /// <summary>
   /// Represents a group membership record.
   /// </summary>
   public class GroupMemberRecord
   {
      /// <summary>
      /// Gets or sets the group URI.
      /// </summary>
      public string GroupURI;
      /// <summary>
      /// Gets or sets the member name.
      /// </summary>
      public string MemberName;
      /// <summary>
      /// Gets or sets the role name.
      /// </summary>
      public string RoleName;
      /// <summary>
      /// Gets or sets the start of the membership validity.
      /// </summary>
      public DateTime NotBefore;
      /// <summary>
      /// Gets or sets the end of the membership validity.
      /// </summary>
      public DateTime NotAfter;
      /// <summary>
      /// Gets or sets the name of the signer.
      /// </summary>
      public string SignerName;
      /// <summary>
      /// Gets or sets the key identifier of the signer.
      /// </summary>
      public string SignerKeyID;
      /// <summary>
      /// Gets or sets the membership evidence.
      /// </summary>
      public byte[] Evidence;
   }

   /// <summary>
   /// Represents the result of a group membership operation.
   /// </summary>
   public class GroupMemberResult
   {
      /// <summary>
      /// Gets or sets the member name.
      /// </summary>
      public string MemberName;
      /// <summary>
      /// Gets or sets the group URI.
      /// </summary>
      public string GroupURI;
   }

   /// <summary>
   /// Provides parameters for the HEAD operation.
   /// </summary>
   public class HeadParameters
   {
      /// <summary>
      /// Gets or sets the key of the content to be checked.
      /// </summary>
      public byte[] ContentKey;
   }

   /// <summary>
   /// Represents a CUBE HEAD request.
   /// </summary>
   public class HeadRequest
   {
      /// <summary>
      /// Gets or sets the HEAD parameters.
      /// </summary>
      public HeadParameters Parameters;
      /// <summary>
      /// Gets or sets the set of stream keys to be checked.
      /// </summary>
      public StreamKeySet KeysToCheck;
   }

   /// <summary>
   /// Represents the outcome of a CUBE HEAD operation.
   /// </summary>
   public class HeadResponse
   {
      /// <summary>
      /// Gets or sets a value that indicates whether the content exists.
      /// </summary>
      public bool Exists;
      /// <summary>
      /// Gets or sets the set of stream keys that exist.
      /// </summary>
      public StreamKeySet KeysExisting;
   }

   /// <summary>
   /// Represents a CUBE job parameter block.
   /// </summary>
   public class JobParameters
   {
      /// <summary>
      /// Gets or sets the job type.
      /// </summary>
      public string JobType;
      /// <summary>
      /// Gets or sets the subject ID.
      /// </summary>
      public int SubjectID;
      /// <summary>
      /// Gets or sets the encoded parameters.
      /// </summary>
      public string EncodedParameters;
   }

   /// <summary>
   /// Represents the result of a CUBE job.
   /// </summary>
   public class JobResult
   {
      /// <summary>
      /// Gets or sets the job identifier.
      /// </summary>
      public int JobID;
      /// <summary>
      /// Gets or sets the error message.
      /// </summary>
      public string ErrorMessage;
   }

   /// <summary>
   /// Represents the CUBE2.3 scheduler action status for each scheduled job.
   /// </summary>
   public class JobStatus
   {
      /// <summary>
      /// Gets or sets the job identifier.
      /// </summary>
      public int JobID;
      /// <summary>
      /// Gets or sets the job type.
      /// </summary>
      public string JobType;
      /// <summary>
      /// Gets or sets the subject ID.
      /// </summary>
      public int SubjectID;
      /// <summary>
      /// Gets or sets the job parameters.
      /// </summary>
      public string JobParameters;
      /// <summary>
      /// Gets or sets the due time.
      /// </summary>
      public DateTime DueTime;
   }

   /// <summary>
   /// Represents a collection of scheduler actions.
   /// </summary>
   public class JobStatusCollection
   {
      /// <summary>
      /// Gets or sets the jobs.
      /// </summary>
      public List<JobStatus> Jobs;
      /// <summary>
      /// Gets or sets the timestamp.
      /// </summary>
      public DateTime Timestamp;
   }

   /// <summary>
   /// Represents a manifest request.
   /// </summary>
   public class ManifestRequest
   {
      /// <summary>
      /// Gets or sets the manifest action.
      /// </summary>
      public string Action;
      /// <summary>
      /// Gets or sets the content type of the manifest.
      /// </summary>
      public string ContentType;
      /// <summary>
      /// Gets or sets the content key of the manifest.
      /// </summary>
      public byte[] ContentKey;
      /// <summary>
      /// Gets or sets the manifest content.
      /// </summary>
      public byte[] Content;
   }

   /// <summary>
   /// Represents a manifest response.
   /// </summary>
   public class ManifestResponse
   {
      /// <summary>
      /// Gets or sets the disposition of the manifest operation.
      /// </summary>
      public int Disposition;
      /// <summary>
      /// Gets or sets the content type of the response content.
      /// </summary>
      public string ContentType;
      /// <summary>
      /// Gets or sets the response content.
      /// </summary>
      public byte[] Content;
   }

   /// <summary>
   /// Represents the CUBE2.3 network status of the responding node.
   /// </summary>
   public class NodeStatus
   {
      /// <summary>
      /// Gets or sets the network name.
      /// </summary>
      public string NetworkName;
      /// <summary>
      /// Gets or sets the key identifier.
      /// </summary>
      public string KeyIdentifier;
      /// <summary>
      /// Gets or sets the LocalNodeAddress (LNA)
      /// </summary>
      public byte[] LNA;
      /// <summary>
      /// Gets or sets a value that indicates whether the node is a consensus mode.
      /// </summary>
      public bool IsConsensusNode;
      /// <summary>
      /// Gets or sets the number of keys.
      /// </summary>
      public long NumberOfKeys;
      /// <summary>
      /// Gets or sets the number of nodes.
      /// </summary>
      public int NumberOfNodes;
   }

   /// <summary>
   /// Represents a notification advice for a set of anchors.
   /// </summary>
   public class NotificationAdvise
   {
      /// <summary>
      /// Gets or sets the set of anchor keys.
      /// </summary>
      public StreamKeySet AnchorSet;
   }

   /// <summary>
   /// Represents a notification control message.
   /// </summary>
   public class NotificationControl
   {
      /// <summary>
      /// Gets or sets the notification instance.
      /// </summary>
      public string Instance;
      /// <summary>
      /// Gets or sets a value that indicates whether notifications are enabled.
      /// </summary>
      public bool Enable;
   }

   /// <summary>
   /// Represents a notification indication.
   /// </summary>
   public class NotificationIndication
   {
      /// <summary>
      /// Gets or sets the anchor key.
      /// </summary>
      public byte[] AnchorKey;
      /// <summary>
      /// Gets or sets the notification recipients.
      /// </summary>
      public List<NotificationRecipient> Recipients;
   }

   /// <summary>
   /// Represents a notification recipient.
   /// </summary>
   public class NotificationRecipient
   {
      /// <summary>
      /// Gets or sets the user name.
      /// </summary>
      public string UserName;
   }

   /// <summary>
   /// Represents a permission record.
   /// </summary>
   public class PermissionRecord
   {
      /// <summary>
      /// Gets or sets the permission level.
      /// </summary>
      public PermissionLevel Permission;
   }

   /// <summary>
   /// Represents permission information about a user.
   /// </summary>
   public class PermissionUserInfo
   {
      /// <summary>
      /// Gets or sets the user name.
      /// </summary>
      public string UserName;
      /// <summary>
      /// Gets or sets the URIs of the groups of the user.
      /// </summary>
      public List<string> GroupURIs;
      /// <summary>
      /// Gets or sets the permissions of the user.
      /// </summary>
      public List<PermissionLevel> Permissions;
   }

   /// <summary>
   /// Represents a publisher manifest request.
   /// </summary>
   public class PublisherRequest
   {
      /// <summary>
      /// Gets or sets the publication identifier string.
      /// </summary>
      public string PublicationIdentifier;
      /// <summary>
      /// Gets or sets the publication date.
      /// </summary>
      public DateTime PublicationDate;
      /// <summary>
      /// Gets or sets the list of repositories to receive the publication request.
      /// </summary>
      public List<string> Repositories;
      /// <summary>
      /// Gets or sets the encoded certificate.
      /// </summary>
      public byte[] EncodedCertificate;
      /// <summary>
      /// Gets or sets the kind of manifest that is supplied.
      /// </summary>
      public string ManifestKind;
   }

   /// <summary>
   /// Represents the publisher response.
   /// </summary>
   public class PublisherResponse
   {
      /// <summary>
      /// Gets or sets the publication identifier.
      /// </summary>
      public string PublicationIdentifier;
      /// <summary>
      /// Gets or sets the disposition for the publication.
      /// </summary>
      public string Disposition;
      /// <summary>
      /// Gets or sets the error message, if any.
      /// </summary>
      public string ErrorMessage;
   }

   /// <summary>
   /// Represents the parameters of a pull operation.
   /// </summary>
   public class PullParameters
   {
      /// <summary>
      /// Gets or sets the entity to be pulled.
      /// </summary>
      public string Entity;
      /// <summary>
      /// Gets or sets the start of the time range.
      /// </summary>
      public DateTime NotBefore;
      /// <summary>
      /// Gets or sets the end of the time range.
      /// </summary>
      public DateTime NotAfter;
      /// <summary>
      /// Gets or sets the destination.
      /// </summary>
      public string Destination;
   }

   /// <summary>
   /// Represents the result of a pull operation.
   /// </summary>
   public class PullResult
   {
      /// <summary>
      /// Gets or sets the replication read result.
      /// </summary>
      public DRATAVEL.Replication.ReplicationReadResult ReadResult;
   }

   /// <summary>
   /// Represents a push request.
   /// </summary>
   public class PushRequest
   {
      /// <summary>
      /// Gets or sets the source of the push.
      /// </summary>
      public string Source;
   }

   /// <summary>
   /// Represents the result of a push operation.
   /// </summary>
   public class PushResult
   {
   }

   /// <summary>
   /// Represents the parameters of a PUT operation.
   /// </summary>
   public class PutParameters
   {
      /// <summary>
      /// Gets or sets the list of retention parameters.
      /// </summary>
      public List<RetentionParameters> Retention;
      /// <summary>
      /// Gets or sets the key of the new content item.
      /// </summary>
      public byte[] ContentKey;
      /// <summary>
      /// Gets or sets the length of the content.
      /// </summary>
      public long ContentLength;
   }
   /// <summary>
   /// DTO class corresponing to the CUBEs put content request element.
   /// </summary>
   public class PutRequest
   {
      /// <summary>
      /// Gets or sets the content stream. This member is not serialized.
      /// </summary>
      [NonSerialized]
      public Stream Content;
      /// <summary>
      /// Gets or sets the PUT parameters.
      /// </summary>
      public PutParameters Parameters;
   }
   /// <summary>
   /// DTO class corresponing to the CUBEs put content response element.
   /// </summary>
   public class PutResponse
   {
      /// <summary>
      /// Gets or sets the key of the new content item.
      /// </summary>
      public byte[] ContentKey;
      /// <summary>
      /// Gets or sets the length of the content.
      /// </summary>
      public long ContentLength;
   }

   /// <summary>
   /// Represents the CUBE2.3 QueryParameters element, i,e. specifies
   /// parameters for CUBE attachment find operations.
   /// </summary>
   public class QueryParameters
   {
      /// <summary>
      /// Gets or sets the starting time (exclusive) for the result item.
      /// </summary>
      public DateTime After;
      /// <summary>
      /// Gets or sets the ending time (exclusive) for the latest result item.
      /// </summary>
      public DateTime Before;
      /// <summary>
      /// Gets or sets a regular expression that selects attachment content
      /// based on the content type.
      /// </summary>
      public string ContentType;
      /// <summary>
      /// Gets or sets a regular expression that selects attachment content
      /// based on the content index.
      /// </summary>
      public string ContentIndex;
      /// <summary>
      /// Gets or sets the direction of the search.
      /// </summary>
      public QueryDirection Direction;
      /// <summary>
      /// Gets or sets the number of content records to show in the result.
      /// </summary>
      public int Fetch;


      /// <summary>
      /// Creates a shallow copy of the current instance.
      /// </summary>
      public QueryParameters Clone()
      {
         // MemberwiseClone copies each field. Every field here is a value type, an enum or a
         // string, so the copy can be changed without touching the source, unlike
         // AttachParameters.Clone, whose arrays and lists stay shared.
         return (QueryParameters)this.MemberwiseClone();
      }
   }

   /// <summary>
   /// Represents the top-level DTO of a query request.
   /// </summary>
   public class QueryRequest
   {
      /// <summary>
      /// Gets or sets the anchor key for the content that is to be queried.
      /// </summary>
      public byte[] AnchorKey;

      /// <summary>
      /// Gets or sets optional attachment queyr parameters.
      /// </summary>
      public QueryParameters Parameters;

      /// <summary>
      /// Gets or sets whether the query should include content in the result.
      /// </summary>
      public bool WantContent;

      /// <summary>
      /// Initializes a new instance.
      /// </summary>
      public QueryRequest()
      { }

      /// <summary>
      /// Initializes a new instance.
      /// </summary>
      /// <param name="anchorkey">The anchor key for the content that is to be queried.</param>
      /// <param name="wantcontent">Whether the query should include content in the result.</param>
      public QueryRequest(byte[] anchorkey, bool wantcontent = true)
      {
         // The key array is kept by reference, not copied. Parameters stays null with this
         // constructor.
         this.AnchorKey = anchorkey;
         this.WantContent = wantcontent;
      }

      /// <summary>
      /// Initializes a new instance.
      /// </summary>
      /// <param name="anchorkey">The anchor key for the content that is to be queried.</param>
      /// <param name="p">The query parameters.</param>
      /// <param name="wantcontent">Whether the query should include content in the result.</param>
      public QueryRequest(byte[] anchorkey, QueryParameters p, bool wantcontent = true)
      {
         // p is stored as given, null included. It is the caller's instance, so later edits to p
         // show up in this request.
         this.AnchorKey = anchorkey;
         this.Parameters = p;
         this.WantContent = wantcontent;
      }

      /// <summary>
      /// Sets the query parameters attribute the supplied value and 
      /// returns the current value. This method is not serialized.
      /// </summary>
      /// <param name="argument">The value to be assigned.</param>
      /// <returns>The current instance.</returns>
      public QueryRequest WithParameters(QueryParameters argument)
      {
         // This replaces any earlier parameter set rather than merging with it, and passing null
         // clears it.
         Parameters = argument;
         return this;
      }
      /// <summary>
      /// Sets the query parameters attribute the supplied value and 
      /// returns the current value. This method is not serialized.
      /// </summary>
      /// <param name="contenttype">A regular expression that represents the 
      /// content type filter of the query parameter set.</param>
      /// <returns>The current instance.</returns>
      public QueryRequest WithParameters(string contenttype)
      {
         // Only ContentType is set. After and Before stay at DateTime.MinValue, Direction at its
         // zero value and Fetch at 0.
         return this.WithParameters(new QueryParameters() { ContentType = contenttype });
      }
   }
   /// <summary>
   /// Represents the top-level DTO of a query response.
   /// </summary>
   public class QueryResponse
   {
      /// <summary>
      /// Gets or sets the DLNA Key of the anchor content stream.
      /// </summary>
      public byte[] AnchorKey;
      /// <summary>
      /// Gets or sets the list of attachment results returned by a QUERY operation.
      /// </summary>
      public List<AttachResult> Attachments;

      /// <summary>
      /// Adds an attachment result to the attachment list and returns
      /// the current instance. This method is not serialized.
      /// </summary>
      /// <param name="result">The result to be added.</param>
      /// <returns>The current instance.</returns>
      public QueryResponse WithAttachResult(AttachResult result)
      {
         // Null results are dropped, so Attachments stays null until a non-null result arrives.
         if (result != null)
         {
            this.Attachments = this.Attachments ?? new List<AttachResult>();
            this.Attachments.Add(result);
         }
         return this;
      }
   }

   /// <summary>
   /// Represents a quota request.
   /// </summary>
   public class QuotaRequest
   {
      /// <summary>
      /// Gets or sets the quota action.
      /// </summary>
      public QuotaAction Action;
      /// <summary>
      /// Gets or sets the name of the affected user.
      /// </summary>
      public string AffectedUserName;
      /// <summary>
      /// Gets or sets the requested quota.
      /// </summary>
      public long QuotaRequested;
      /// <summary>
      /// Gets or sets the requested capacity.
      /// </summary>
      public long CapacityRequested;
      /// <summary>
      /// Gets or sets the voucher code.
      /// </summary>
      public string VoucherCode;
      /// <summary>
      /// Gets or sets the user name restriction.
      /// </summary>
      public string UserNameRestriction;
   }

   /// <summary>
   /// Represents a quota response.
   /// </summary>
   public class QuotaResponse
   {
      /// <summary>
      /// Gets or sets the error message, if any.
      /// </summary>
      public string ErrorMessage;
      /// <summary>
      /// Gets or sets the response items.
      /// </summary>
      public List<object> Items;
   }

   /// <summary>
   /// Represents the retention status of content under a retention policy.
   /// </summary>
   public class RetentionStatus
   {
      /// <summary>
      /// Gets or sets the retention policy owner identifier.
      /// </summary>
      public string PolicyOwner;
      /// <summary>
      /// Gets or sets the retention group identifier.
      /// </summary>
      public string StorageGroup;
      /// <summary>
      /// Gets the combined retention policy name.
      /// </summary>
      public string PolicyName { get { return this.PolicyOwner + ":" + this.StorageGroup; } }
      /// <summary>
      /// Gets or sets the disposition of the retention policy.
      /// </summary>
      public PolicyDisposition PolicyDisposition;
      /// <summary>
      /// Gets or sets the retention disposition of the content.
      /// </summary>
      public RetentionDisposition RetentionDisposition;
      /// <summary>
      /// Gets or sets the start time of the content.
      /// </summary>
      public DateTime StartTime;

   }

   /// <summary>
   /// Represents a discovered content stream.
   /// </summary>
   public class RetentionStreamStatus
   {
      /// <summary>
      /// Gets or sets the unique identifier for the stream.
      /// </summary>
      public byte[] StreamKey;
      /// <summary>
      /// Gets or sets the size in bytes of the file containing the content.
      /// </summary>
      public long FileSize;
      /// <summary>
      /// Gets or sets the kind of content stream.
      /// </summary>
      public int ItemKind;
   }

   /// <summary>
   /// Represents a report of a retention scan operation.
   /// </summary>
   public class RetentionResult
   {
      /// <summary>
      /// Gets or sets the key of the content item.
      /// </summary>
      public byte[] ItemKey;
      /// <summary>
      /// Gets or sets the retention status.
      /// </summary>
      public List<RetentionStatus> Entries;
      /// <summary>
      /// Gets or sets the discovered stream file information.
      /// </summary>
      public List<RetentionStreamStatus> StreamInfos;
   }

   /// <summary>
   /// Represents a certificate of a repository.
   /// </summary>
   public class RepositoryCertificateStatus
   {
      /// <summary>
      /// Gets or sets the purpose of the certificate.
      /// </summary>
      public string Purpose;
      /// <summary>
      /// Gets or sets the certificate.
      /// </summary>
      public byte[] Certificate;
   }

   /// <summary>
   /// Represents an endpoint of a repository.
   /// </summary>
   public class RepositoryEndpointInfo
   {
      /// <summary>
      /// Gets or sets the endpoint location.
      /// </summary>
      public string Location;
      /// <summary>
      /// Gets or sets the endpoint priority.
      /// </summary>
      public int Priority;
   }

   /// <summary>
   /// Represents the CUBE2.3 configuration status of a single repository.
   /// </summary>
   public class RepositoryStatus
   {
      /// <summary>
      /// Gets or sets the repository URI.
      /// </summary>
      public string Location;
      /// <summary>
      /// Gets or sets the establishment name.
      /// </summary>
      public string Owner;
      /// <summary>
      /// Gets or sets a list of enabled protocols.
      /// </summary>
      public List<string> Services;
      /// <summary>
      /// Gets an enumerrator that indicates the kind of node the status object refers to.
      /// </summary>
      public RepositoryKind Kind;
   }

   /// <summary>
   /// Represents a set of retention parameters.
   /// </summary>
   public class RetentionParameters
   {
      /// <summary>
      /// Gets or sets the retention action.
      /// </summary>
      public RetentionAction ActionCode;
      /// <summary>
      /// Gets or sets the retention policy name.
      /// </summary>
      public string PolicyName;
      /// <summary>
      /// Gets or sets the offset.
      /// </summary>
      public int Offset;
      /// <summary>
      /// Gets or sets the number of records to fetch.
      /// </summary>
      public int Fetch;
   }

   /// <summary>
   /// Represents an Retention Policy status message.
   /// </summary>
   public class RetentionPolicyStatus
   {
      /// <summary>
      /// Gets or sets the owner of the retention policy.
      /// </summary>
      public string PolicyOwner;
      /// <summary>
      /// Gets or sets the storage group name.
      /// </summary>
      public string StorageGroup;
      /// <summary>
      /// Gets or sets the current disposition of the policy.
      /// </summary>
      public PolicyDisposition Disposition;
      /// <summary>
      /// Gets or sets the number of units of BITSTORE capacity that have been
      /// consumed by the time of the LastCollected timestamp.
      /// </summary>
      public decimal BSUsed;
      /// <summary>
      /// Gets or sets the number of units of BITSTORE capacity that were directly
      /// purchased with the retention policy.
      /// </summary>
      public decimal BSPurchased;
      /// <summary>
      /// Gets or sets the number of bytes that this policy is estimated to require for storage.
      /// </summary>
      public long BytesActive;
      /// <summary>
      /// Gets or sets the number of bytes that have been metered for storage
      /// against the retention policy.
      /// </summary>
      public long BytesAsserted;
      /// <summary>
      /// Gets or sets the date and time of the most recent cull operation.
      /// </summary>
      public DateTime LastCollected;
      /// <summary>
      /// Gets or sets the policy instance key.
      /// </summary>
      public byte[] PolicyKey;
      /// <summary>
      /// Gets or sets the number of content items covered by the policy.
      /// </summary>
      public int NumberOfContents;
      /// <summary>
      /// Gets or sets the number of attachment items covered by the policy.
      /// </summary>
      public int NumberOfAttachments;

      public string Origin;
   }

   /// <summary>
   /// Represents a CUBE retention request.
   /// </summary>
   public class RetentionRequest
   {
      /// <summary>
      /// Gets or sets the retention action to perform.
      /// </summary>
      public RetentionAction Action;
      /// <summary>
      /// Gets or sets the set of stream keys affected by the retention operation.
      /// </summary>
      public StreamKeySet Affected;
      /// <summary>
      /// Gets or sets the optional list of retention parameters.
      /// </summary>
      [global::Serialization.S4450.SerializerFlags(true, null)]
      public List<RetentionParameters> Parameters;

      /// <summary>
      /// Sets the retention action member to the supplied value and returns
      /// the current instance. This is a non-serialized method.
      /// </summary>
      /// <param name="action">The action to be set.</param>
      /// <returns>The current instance.</returns>
      public RetentionRequest WithAction(RetentionAction action)
      {
         this.Action = action;
         return this;
      }

      /// <summary>
      /// Adds a stream key to the affected list and returns the current instance. This is a 
      /// non-serialized method.
      /// </summary>
      /// <param name="contentkey">The key of the content to be affected.</param>
      /// <returns>The current instance.</returns>
      public RetentionRequest WithAffected(byte[] contentkey)
      {
         // A null key is ignored and leaves Affected untouched, including leaving it null.
         if (contentkey != null)
         {
            this.Affected = this.Affected ?? new StreamKeySet();
            // WithStreamKey returns the set it was called on, so Affected keeps pointing at the
            // set that received the key.
            this.Affected = this.Affected.WithStreamKey(contentkey);
         }
         return this;
      }

      /// <summary>
      /// Adds a range of stream keys to the Affected list. This is a non-serialized method.
      /// </summary>
      /// <param name="contentkeys">The keys of the content to be affected.</param>
      /// <returns>The current instance.</returns>
      public RetentionRequest WithAffected(IEnumerable<byte[]> contentkeys)
      {
         // A null sequence is ignored. An empty one still creates an empty Affected set, so a
         // non-null Affected does not imply it holds any keys.
         if (contentkeys != null)
         {
            this.Affected = this.Affected ?? new StreamKeySet();
            // Only the sequence itself is checked. Null elements inside it are added to the set as
            // they are.
            this.Affected = this.Affected.WithStreamKeys(contentkeys);
         }
         return this;
      }
      /// <summary>
      /// Adds the supplied retention parameter to the 
      /// parameter list and returns the current instance.
      /// </summary>
      /// <param name="rp">The retention parameters to be added.</param>
      /// <returns>The current instance.</returns>
      public RetentionRequest WithParameter(RetentionParameters rp)
      {
         // A null entry is skipped here, while WithParameters below checks only the list itself.
         if (rp != null)
         {
            this.Parameters = this.Parameters ?? new List<RetentionParameters>();
            this.Parameters.Add(rp);
         }
         return this;
      }

      /// <summary>
      /// Adds a list of retention parameters to the 
      /// parameter list and returns the current instance.
      /// </summary>
      /// <param name="rplist">The retention parameter list to be added.</param>
      /// <returns>The current instance.</returns>
      public RetentionRequest WithParameters(IEnumerable<RetentionParameters> rplist)
      {
         if (rplist != null)
         {
            // An empty sequence still leaves Parameters as an empty list rather than null.
            this.Parameters = this.Parameters ?? new List<RetentionParameters>();
            // rplist is enumerated once and appended in order, and null entries inside it are
            // kept.
            this.Parameters.AddRange(rplist);
         }
         return this;
      }
   }

   /// <summary>
   /// Represents the content of a retention response from the server.
   /// </summary>
   public class RetentionResponse
   {
      /// <summary>
      /// Gets or sets a a set of retention policy statuses.
      /// </summary>
      public List<RetentionPolicyStatus> Policies;
      /// <summary>
      /// Gets or sets a collection of retention results.
      /// </summary>
      public List<RetentionResult> Results;
   }

   /// <summary>
   /// Represents the CUBE2.3 server status.
   /// </summary>
   public class ServerStatus
   {
      /// <summary>
      /// Gets or sets the software version.
      /// </summary>
      public string SoftwareVersion;
      /// <summary>
      /// Gets or sets the product name.
      /// </summary>
      public string ProductName;
      /// <summary>
      /// Gets or sets whether the server accepts
      /// client certificates.
      /// </summary>
      public bool AcceptsClientCertificates;
      /// <summary>
      /// Gets or sets the container path.
      /// </summary>
      public string ContainerPath;
      /// <summary>
      /// Gets or sets the timestamp of the server status.
      /// </summary>
      public DateTime Timestamp;
   }

   /// <summary>
   /// Represents a CUBE2.3 session status.
   /// </summary>
   public class SessionStatus
   {
      /// <summary>
      /// Gets or sets the user name. This is the server establishment-qualified
      /// user name.
      /// </summary>
      public string UserName;
      /// <summary>
      /// Gets or sets the general access level.
      /// </summary>
      public AccessPrivilege GeneralAccess;
      /// <summary>
      /// Gets or sets the session identifier. This is the server establishment-qualified
      /// session name.
      /// </summary>
      public string SessionIdentifier;
      /// <summary>
      /// Gets or sets the asserted storage quota, in bytes.
      /// </summary>
      public long AssertedQuota;
      /// <summary>
      /// Gets or sets the active storage quota, in bytes.
      /// </summary>
      public long ActiveQuota;
      /// <summary>
      /// Gets or sets the number of BITSTORE units published to the client.
      /// </summary>
      public decimal BSUsed;
      /// <summary>
      /// Gets or sets the number of BITSTORE units purchased by the client.
      /// </summary>
      public decimal BSPurchased;
      /// <summary>
      /// Gets or sets the string that represents the authentication method used to 
      /// authenticate the session.
      /// </summary>
      public string AuthenticationMethod;
   }

   /// <summary>
   /// Represents a CUBE signature response element.
   /// </summary>
   public class SignatureStatus
   {
      /// <summary>
      /// Gets or sets a value that indentifies the authority that signed the request message.
      /// </summary>
      public SignerReference Signer;
      /// <summary>
      /// Gets or sets a value that indicates whether the signature is valid. This includes 
      /// signature validation and certificate chain validation, but not private key revocation,
      /// certificate revocation, or other policies.
      /// </summary>
      public bool IsValid;
      /// <summary>
      /// Gets or sets information about the exception that caused the signature validation failure.
      /// </summary>
      public Exception Error;
   }



   /// <summary>
   /// Represents the CUBE2.0 status request message.
   /// </summary>
   public class StatusRequest
   {
      /// <summary>
      /// Gets or sets a collection of action keywords.
      /// </summary>
      public List<string> Actions;
   }

   /// <summary>
   /// Represents the container response element of a status
   /// document.
   /// </summary>
   public class StatusResponse
   {
      /// <summary>
      /// Gets or sets a text string that represents the user name of the session.
      /// </summary>
      public string UPN;
      /// <summary>
      /// Gets or sets one or more status elements.
      /// </summary>
      public List<object> Items;
   }

   /// <summary>
   /// Represents storage status information that applies to
   /// the namespace scope of the current session.
   /// </summary>
   public class StorageStatus
   {
      /// <summary>
      /// Gets or sets the key of the storage anchor for the requested
      /// storage name.
      /// </summary>
      public byte[] StorageKey;
      /// <summary>
      /// Gets or sets the name of the storage that lies within the 
      /// initial verified namespace of the current session.
      /// </summary>
      public string StorageName;
      /// <summary>
      /// Gets or sets the schema version of the storage namespace.
      /// </summary>
      public string SchemaVersion;
      /// <summary>
      /// Gets or sets the timestamp corresponding to the most recent
      /// update of the storage.
      /// </summary>
      public DateTime LastModified;
      /// <summary>
      /// Gets or sets the highest replication sequennce observed on the server.
      /// </summary>
      public int ReplicationSequence;

   }

   #region StreamKeySet

   /// <summary>
   /// Represents a collection of DLNA content keys that are to be affected
   /// by a subscription operation.
   /// </summary>
   public class StreamKeySet
   {
      /// <summary>
      /// Gets or sets the list of DLNA stream keys.
      /// </summary>
      /// <value>The stream keys.</value>
      [global::Serialization.S4450.SerializerFlags(false, typeof(DRATAVEL.Serialization.StreamKeySetSerializer))]
      public List<byte[]> StreamKeys;

      /// <summary>
      /// Adds a stream key to the Add or Remove list and returns the current instance. This is a 
      /// non-serialized method.
      /// </summary>
      /// <param name="key">The key to be added.</param>
      /// <returns>The current instance.</returns>
      public StreamKeySet WithStreamKey(byte[] key)
      {
         // A null list is treated as empty. The key is added without null or duplicate checks, and
         // the array is held by reference.
         this.StreamKeys = this.StreamKeys ?? new List<byte[]>();
         this.StreamKeys.Add(key);
         return this;
      }

      /// <summary>
      /// Adds a range of stream keys to the Add or Remove list. This is a non-serialized method.
      /// </summary>
      /// <param name="keys">The keys to be added.</param>
      /// <returns>The current instance.</returns>
      public StreamKeySet WithStreamKeys(IEnumerable<byte[]> keys)
      {
         this.StreamKeys = this.StreamKeys ?? new List<byte[]>();
         // AddRange throws ArgumentNullException when keys is null, after StreamKeys has already
         // been created. RetentionRequest.WithAffected checks for null before calling this.
         this.StreamKeys.AddRange(keys);
         return this;
      }

   }

   /// <summary>
   /// Represents the Subscribe operation message in the DRATAVEL domain model.
   /// </summary>
   public class SubscribeRequest
   {
      /// <summary>
      /// Gets or sets a set of DLNA Keys for streams that are to be added to the caller's subscription set.
      /// </summary>
      public StreamKeySet Add;
      /// <summary>
      /// Gets or sets a set of DLNA Keys for streams that are to be removed from the caller's subscription set.
      /// </summary>
      public StreamKeySet Remove;

      /// <summary>
      /// Adds a stream key to the Add list and returns the current instance. This is a 
      /// non-serialized method.
      /// </summary>
      /// <param name="anchorkey">The key to be added.</param>
      /// <returns>The current instance.</returns>
      public SubscribeRequest WithKeyToAdd(byte[] anchorkey)
      {
         // Nothing ties Add and Remove together, so the same key can be placed in both, and a null
         // key is passed through to the set.
         this.Add = this.Add ?? new StreamKeySet();
         this.Add.WithStreamKey(anchorkey);
         return this;
      }

      /// <summary>
      /// Adds a stream key to the Remove list and returns the current instance. This is a 
      /// non-serialized method.
      /// </summary>
      /// <param name="anchorkey">The key to be added.</param>
      /// <returns>The current instance.</returns>
      public SubscribeRequest WithKeyToRemove(byte[] anchorkey)
      {
         // The same rules apply as for WithKeyToAdd. The key is not taken out of Add and is not
         // checked for null.
         this.Remove = this.Remove ?? new StreamKeySet();
         this.Remove.WithStreamKey(anchorkey);
         return this;
      }
   }

   /// <summary>
   /// Represents the server response to a Subscribe message from the client.
   /// </summary>
   public class SubscribeResponse
   {
      /// <summary>
      /// Gets or sets the Set of DLNA Keys (Stream IDs) for the subscriptions that are active following a subscribe message.
      /// </summary>
      public StreamKeySet Active;
      /// <summary>
      /// Low-level result of a subscribe message.
      /// </summary>
      public List<SubscriptionStatus> Results;
   }

   /// <summary>
   /// Represents the result of an individual subscription action.
   /// </summary>
   public class SubscriptionStatus
   {
      /// <summary>
      /// Gets or sets the DLNA Key of the affected stream.
      /// </summary>
      public byte[] AnchorKey;

      /// <summary>
      /// Gets or sets the disposition of the operation.
      /// </summary>
      public SubscriptionDisposition Disposition;
   }
   #endregion

   /// <summary>
   /// Represents a voucher status record.
   /// </summary>
   public class VoucherStatus
   {
      /// <summary>
      /// Gets or sets the storage capacity limit.
      /// </summary>
      public long CapacityLimit;

      /// <summary>
      /// Gets or sets the storage capacity unit which is taken off the book in PaymentStore
      /// </summary>
      public long CapacityPurchased;

      /// <summary>
      /// Gets or sets the storage capacity unit which is actually used by the holder.
      /// </summary>
      public long CapacityUsed;

      /// <summary>
      /// Gets or sets the storage quota limit.
      /// </summary>
      public long QuotaLimit;

      /// <summary>
      /// Gets or sets the storage quota unit which is taken off the book in PaymentStore
      /// </summary>
      public long QuotaPurchased;

      /// <summary>
      /// Gets or sets the storage quota unit which is actually used by the holder.
      /// </summary>
      public long QuotaUsed;

      /// <summary>
      /// Gets or sets the voucher identifier.
      /// </summary>
      public int VoucherID;
   }
#pragma warning restore 649
}
