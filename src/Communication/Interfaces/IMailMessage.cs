using System;
using System.Collections.Generic;
using System.IO;
using Common;
using Serialization.MIME;

namespace Communication.Interfaces {
    /// <summary>
    /// Mail message made of elements, which can be encoded into formats on request.
    /// </summary>
    public interface IMailMessage {

        /// <summary>
        /// Obtains the time of the first attachment of the context to this message.
        /// </summary>
        DateTime AttachmentTime { get; }

        /// <summary>
        /// Provides an enumerator to the elements in the context of the mail message.
        /// </summary>
        
        IEnumerable<object> Elements { get; }

        /// <summary>
        /// Time the message was last changed.
        /// </summary>
        DateTime LastModified { get; }

        /// <summary>
        /// Where the message came from; the type is left open.
        /// </summary>
        object Origin { get; }

        /// <summary>
        /// Key of the content in its original form.
        /// </summary>
        byte[] OriginalContentKey { get; }

        /// <summary>
        /// Time when the mail message was originally ingested in mail origin.
        /// </summary>
        
        DateTime OriginalTime { get; }

        // Important: A locally assigned stable identifier for this message. It is the same across all message copies

        string MessageIdentifier { get; }

        /// <summary>
        /// Provides a stable URI to the record of this particular mail message across the network and time
        /// (i.e., it's preserved from message origin if it persists in any mailbox on the underlying network)
        /// </summary>
        
        string MessageURI { get; }

        /// <summary>
        /// Provides a mechanism to generate the MIME content from this object.
        /// </summary>
        
        IMimeContext MimeContent { get; }

        /// <summary>
        /// Title of the message.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Length of the content, given as a long.
        /// </summary>
        long VirtualContentLength { get; }

        /// <summary>
        /// Adds an element to the message so that if source encoding is needed for this element or 
        /// destination encodign can understand this element, it can be associated to that particular
        /// object.
        /// </summary>
        
        void AddElement(object argument);

        /// <summary>
        /// Returns the elements that match the argument; querytype can narrow the query and may be
        /// null.
        /// </summary>
        IEnumerable<object> GetElement(object argument,string querytype = null);

        /// <summary>
        /// Provides the system with an opportunity to validate the purpose and integrity of elements in this message.
        /// </summary>

        void Validate(object intent);

        /// <summary>
        /// Takes a formatting instruction and an intent and generates the corresponding content from this message.
        /// The intent can control validation, encryption, and other user or sytem directives. 
        /// </summary>
        
        Stream GetEncodedMessage(object format = null,object intent = null,bool invalidate = false);

        /// <summary>
        /// Returns <c>true</c> if the message has a copy that is equivalent to the system's original encoding format.
        /// </summary>
        
        bool HasOriginalRepresentation(object format);

        /// <summary>
        /// Provides an iterator to the senders of this message.
        /// </summary>

        IEnumerable<object> GetSenders(object format = null);

        /// <summary>
        /// Provides an iterator to the recipients of this message.
        /// </summary>

        IEnumerable<object> GetRecipients(object format = null);
    }
}
