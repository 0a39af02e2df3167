/*
 * Message flags as distinct bits that combine by bitwise OR; None is zero.
 */
namespace Communication.Interfaces.Mail {
    public enum MailMessageFlags {
        None = 0,
        Seen = 1,
        Answered = 2,
        Flagged = 4,
        Deleted = 8,
        Draft = 16,
        Recent = 32
    }
}
