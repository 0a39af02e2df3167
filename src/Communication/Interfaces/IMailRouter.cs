using System;
using System.Collections.Generic;
using Common;
using Communication.Interfaces;
using Communication.Interfaces.Mail;

namespace Communication.Interfaces {
    /// <summary>
    /// Builds, dispatches and routes messages, and opens mailboxes.
    /// </summary>
    public interface IMailRouter:System.IServiceProvider {
        string LocalLogDirectory { get; set; }

        IMailMessage CreateMessage(MailMessageCreateParameters parameters = null,IEnumerable<object> arguments = null);

        /// <summary>
        /// Use the returned monitor to wait until every transmission session is done.
        /// </summary>
        IMessageTransmissionMonitor DispatchMessage(object context,IMailMessage message);
        
        /// <summary>
        /// Opens a mailbox or returns a cached open session
        /// </summary>

        IMailBoxSession OpenBox(object context,MailBoxOpenParameters parameters);

        /// <summary>
        /// Returns a handle to an open mailbox.
        /// </summary>

        IMailBoxSession LookupBox(object argument, MailBoxLookupParameters parameters = null);

        /// <summary>
        /// Returns true when the given address is hosted by this router.
        /// </summary>
        bool IsHostedRecipient(String emailname);

        /// <summary>
        /// Finds the servers for a service; both parameters are typed as object.
        /// </summary>
        IEnumerable<object> LookupServers(object service,object argument);
    }
}
