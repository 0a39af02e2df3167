/*
 * Two plain data holders for mailboxes: per-message storage settings (format, folder, flags and a
 * content key) and a count-and-size summary.
 */
using Common;

namespace Communication.Interfaces.Mail
{
    public class MailBoxFlags
    {
        public MailMessageFormat Format;

        public MailBoxFolderName FolderPath;

        public byte[] OriginalContentKey;

        public MailMessageFlags Flags;

        /// <summary>
        /// The defaults describe a MIME message in INBOX with no flags.
        /// </summary>
        public MailBoxFlags()
        {
            Flags = MailMessageFlags.None;

            FolderPath = MailBoxFolderName.INBOX;

            Format = MailMessageFormat.MIME;
        }
    }

    public class MailBoxSummary
    {
        public int MessageCount;

        public long TotalBytes;
    }
}
