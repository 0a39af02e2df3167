/*
 * Well-known mailbox folders; zero is Unspecified, the default for an unset value.
 */
namespace Communication.Interfaces.Mail {
    public enum MailBoxFolderName {
        Unspecified = 0,
        INBOX = 1,
        SENT = 2,
        DRAFTS = 3,
        TRASH = 4,
        DELETED = 5
    }
}
