using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using DRATAVEL.Exceptions;
using Common;
using Common.Xml;

namespace DRATAVEL.Data
{
   /// <summary>
   /// DTO class that represents an attachment that is to be signed.
   /// </summary>
   public class AttachmentToBeSigned
   {
      /// <summary>
      /// Gets or sets the DLNA Key of the target anchor stream.
      /// </summary>
      public byte[] AnchorKey;
      /// <summary>
      /// Gets or sets the DLNA Key of the attachment content stream.
      /// </summary>
      public byte[] ContentKey;
      /// <summary>
      /// Gets or sets the MIME content type of the attachment.
      /// </summary>
      public string ContentType;
      /// <summary>
      /// Gets or sets the attachment index identifier.
      /// </summary>
      public string Index;
      /// <summary>
      /// Initializes a new <see cref="AttachmentToBeSigned"/> instance.
      /// </summary>
      public AttachmentToBeSigned()
      { }

      /// <summary>
      /// Initializes a new <see cref="AttachmentToBeSigned"/> instance.
      /// </summary>
      /// <param name="anchorkey">The DLNA Key of the attachment anchor.</param>
      /// <param name="contentkey">The DLNA Key of the attachment content.</param>
      /// <param name="contenttype">The MIME content type of the attachment.</param>
      /// <param name="index">The attachment index identifier.</param>
      public AttachmentToBeSigned(byte[] anchorkey, byte[] contentkey, string contenttype, string index)
      {
         // Both key arrays are stored by reference, not copied, so later changes to their bytes
         // show up in this instance.
         this.AnchorKey = anchorkey;
         this.ContentKey = contentkey;
         this.ContentType = contenttype;
         this.Index = index;
      }

      /// <summary>
      /// Initializes a new <see cref="AttachmentToBeSigned"/> instance.
      /// </summary>
      /// <param name="anchorkey">The DLNA Key of the attachment anchor.</param>
      /// <param name="p">An <see cref="AttachParameters"/> entity that provides the 
      /// content key, content type, and content index parameters.</param>
      public AttachmentToBeSigned(byte[] anchorkey, AttachParameters p)
         : this(anchorkey, p.ContentKey, p.ContentType, p.Index) { }

      /// <summary>
      /// Initializes a new <see cref="AttachmentToBeSigned"/> instance.
      /// </summary>
      /// <param name="anchorkey">The DLNA Key of the attachment anchor.</param>
      /// <param name="ar">An <see cref="AttachResult"/> entity that represents the
      /// result of an attachment operation.</param>
      public AttachmentToBeSigned(byte[] anchorkey, AttachResult ar)
         : this(anchorkey, ar.ContentKey, ar.ContentType, ar.ContentIndex) { }
      /// <summary>
      /// Gets a value that indicates whether the current instance has all required properties.
      /// </summary>
      /// <returns>True, if all required properties are present; false, otherwise.</returns>
      public bool IsValid()
      {
         // Only null is checked. Empty key arrays and empty strings count as present, and neither
         // the content type nor the index is checked against any format.
         return
            this.AnchorKey != null &&
            this.ContentKey != null &&
            this.ContentType != null &&
            this.Index != null;
      }
   }

   /// <summary>
   /// Represents a collection of parameters for the attach operation.
   /// </summary>
   public class AttachParameterCollection
   {
      /// <summary>
      /// The list of individual parameter sets.
      /// </summary>
      public List<AttachParameters> Items;
   }

   /// <summary>
   /// Represents the parameters of the CUBE2.3 ATTACH operation.
   /// </summary>
   public class AttachParameters
   {
      /// <summary>
      /// Gets or sets an enumeration value that indicates the action 
      /// that should be performed for the attachment stream.
      /// </summary>
      public AttachAction ActionCode;
      /// <summary>
      /// Gets or sets the content to be created on the server.
      /// </summary>
      public byte[] Content;
      /// <summary>
      /// Gets or sets a string that identifies the MIME type of the data stream represented by the Content
      /// property.
      /// </summary>
      public string ContentType;
      /// <summary>
      /// Gets or sets the DLNA Key of the content. 
      /// </summary>
      public byte[] ContentKey;
      /// <summary>
      /// Gets or sets a string that represents the index component of the attachment URI.
      /// </summary>
      public string Index;
      /// <summary>
      /// Gets or sets the signature block that accompanies the content.
      /// </summary>
      public AttachmentSignature Signature;
      /// <summary>
      /// Gets or sets the access-control list for the attached content.
      /// </summary>
      public AttachmentAccessControl AccessControl;
      /// <summary>
      /// Gets or sets a list of retention parameters for the new content.
      /// </summary>
      public List<RetentionParameters> Retention;
      /// <summary>
      /// Gets or sets the date and time at which this attachment should expire, i.e. be removed
      /// from local storage.
      /// </summary>
      public DateTime Expires;
      /// <summary>
      /// Initializes a new instance.
      /// </summary>
      public AttachParameters()
      { }
      /// <summary>
      /// Creates a shallow copy of the current instance.
      /// </summary>
      public AttachParameters Clone()
      {
         // This is a shallow copy. Content, ContentKey, Signature, AccessControl and the Retention
         // list stay shared with the source, so adding to the copy's Retention list also changes
         // the original. ActionCode and Expires are copied by value.
         return (AttachParameters)this.MemberwiseClone();
      }
   }


   /// <summary>
   /// Represents the top-level DTO for an Attachment Request message.
   /// </summary>
   public class AttachRequest
   {
      public byte[] AnchorKey;
      public List<AttachParameters> Parameters;
   }

   /// <summary>
   /// Represents the top-level DTO for an Attachment Response message.
   /// </summary>
   public class AttachResponse
   {
      public byte[] AnchorKey;
      public List<AttachResult> Results;

      /// <summary>
      /// Adds an attachment result to the result collection.
      /// </summary>
      /// <param name="result">The result to be added.</param>
      /// <returns>The current instance.</returns>
      public AttachResponse WithResult(AttachResult result)
      {
         // The list is created on first use. Unlike QueryResponse.WithAttachResult, a null result
         // is not filtered out and is added as it is.
         this.Results = this.Results ?? new List<AttachResult>();
         this.Results.Add(result);
         return this;
      }
   }

   /// <summary>
   /// Represents the result of an attach operation.
   /// </summary>
   public class AttachResult
   {
      /// <summary>
      /// Gets or sets the disposition of the attachment operation.
      /// </summary>
      public AttachDisposition Disposition;
      /// <summary>
      /// Gets or sets the date and time at which the content was initially ingested by the server.
      /// </summary>
      public DateTime InsertTime;
      /// <summary>
      /// Gets or sets the date and time at which the attachment was last updated.
      /// </summary>
      public DateTime UpdateTime;
      /// <summary>
      /// Gets or sets the DLNA Key of the content specified by the attachment.
      /// </summary>
      public byte[] ContentKey;
      /// <summary>
      /// Gets or sets the content type of the content specified by the attachment.
      /// </summary>
      public string ContentType;
      /// <summary>
      /// Gets or sets the index component of the attachment URI.
      /// </summary>
      public string ContentIndex;
      /// <summary>
      /// Gets or sets the attached content data.
      /// </summary>
      public byte[] Content;
      /// <summary>
      /// Gets or sets the status code that corresponds to error conditions when the
      /// Disposition is Error.
      /// </summary>
      public ErrorStatusCode ErrorCode;
      /// <summary>
      /// Gets or sets the message text corresponding to error conditions when the
      /// Disposition is Error.
      /// </summary>
      public string ErrorMessage;
      /// <summary>
      /// Gets or sets a collection of signature blocks.
      /// </summary>
      public List<AttachmentSignature> Signatures;
   }

   /// <summary>
   /// Represents a collection of attach results.
   /// </summary>
   public class AttachResultCollection
   {
      /// <summary>
      /// The list of individual results.
      /// </summary>
      public List<AttachResult> Items;
   }
}
