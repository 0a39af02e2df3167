using System;

namespace Communication.Client.POP3
{
    /// <summary>
    /// Filled from one UIDL line; Index is the number that GetMessage and Delete send back to the
    /// server.
    /// </summary>
    public class Pop3MessageHeader
    {
        /// <summary>
        /// The 1-based index (?) of the message on the POP server.
        /// </summary>
        public long Index;

        /// <summary>
        /// The number of bytes in the message.
        /// </summary>
        public long MessageSize;

        /// <summary>
        /// How we determine if this message has been read by the downstream consumer--a unique key.
        /// Think of it as the file name, in the context of an SFTP server's directory listing.
        /// </summary>
        public string MessageKey;

        public Pop3MessageHeader()
        {
        }
    }
}
