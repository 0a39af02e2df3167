/*
 * One entry in a mailbox session, resolvable as a service provider. It gives the entry's index,
 * key, size, flags, folder, send and receive times, URI, and the message itself.
 */
using System;

namespace Communication.Interfaces.Mail {
    public interface IMailBoxEntry:IServiceProvider {

        IMailBoxSession Session { get; }

        int Index { get; }

        long MessageSize { get; }

        string MessageKey { get; }

        MailMessageFlags Flags { get; }

        MailBoxFolderName Folder { get; }

        IMailMessage Message { get; }

        DateTime SendTime { get; }

        DateTime ReceivedTime { get; }

        string URI { get; }
    }
}
