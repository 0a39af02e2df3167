using Communication.Interfaces;

namespace Communication.Interfaces.Mail {
    /// <summary>
    /// MIME is the only format defined here.
    /// </summary>
    public enum MailMessageFormat {

        // Only formally recognized message format is MIME

        MIME
    }
}
