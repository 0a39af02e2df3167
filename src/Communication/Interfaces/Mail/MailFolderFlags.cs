/*
 * Folder attributes valued 1 and 2, with no member for zero.
 */
namespace Communication.Interfaces.Mail {
    public enum MailFolderFlags {

        Noselect = 1, 

        Unmarked = 2
    }
}
