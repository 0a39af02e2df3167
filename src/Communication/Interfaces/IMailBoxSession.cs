using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Security.Principal;
using Common;
using Communication.Interfaces;
using Communication.Interfaces.Mail;

namespace Communication.Interfaces {
    /// <summary>
    /// Open session on one mailbox, with messages, folders, search and writing.
    /// </summary>
    public interface IMailBoxSession:System.IServiceProvider {

        /// <summary>
        /// The name of the email box.
        /// </summary>
        string EmailName { get; }

        /// <summary>
        /// An exception that occurred when opening the box or <c>null</c>
        /// </summary>
        Exception Error { get; }

        /// <summary>
        /// Returns <c>true</c> the box is connected and ready to use.
        /// </summary>
        bool IsReady { get; }

        string MailBoxURI { get; }

        IEnumerable<IMailBoxEntry> GetMessages();

        MailBoxSummary GetSummary();

        /// <summary>
        /// The index is the same value as IMailBoxEntry.Index.
        /// </summary>
        IMailBoxEntry GetMessageByIndex(int index);

        Stream GetEncodedMessage(int index,object format = null);

        /// <summary>
        /// The argument picks which entries to delete, and the parameters are optional.
        /// </summary>
        void Delete(object argument, MailDeleteParameters parameter = null);

        /// <summary>
        /// Makes the named folder current and returns its status.
        /// </summary>
        MailFolderStatus Select(string folder);

        IEnumerable<MailFolderStatus> List(MailFolderArgument folder);

        void CreateFolder(string folder);

        IEnumerable<IMailBoxEntry> Search(MailSearchArgument searchargument);

        /// <summary>
        /// Written content may only be kept after Commit is called.
        /// </summary>
        void Write(object content,MailBoxFlags flags = null);

        void Commit();

        /// <summary>
        /// Runs the action once the box is ready; it receives the open error, or null when there is
        /// none.
        /// </summary>
        void WhenReady(Action<Exception> action);
    }

    /// <summary>
    /// A session that can also look up messages by their stable key.
    /// </summary>
    public interface IMailBoxSessionWithKey:IMailBoxSession {

        IMailBoxEntry GetMessageByKey(string key);
    }
}
