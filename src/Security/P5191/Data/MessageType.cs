namespace Security.P5191.Data
{
    /// <summary>
    /// Describes the types of messages that are used to accomplish the EKE protocol.
    /// </summary>
    internal enum MessageType
    {
        /// <summary>
        /// Unspecified message type
        /// </summary>
        Unspecified = 0,
        /// <summary>
        /// Describes an initial message to commit a client to a particular connection and provide a DH-encrypted secret
        /// </summary>
        Commitment = 1,
        /// <summary>
        /// Describes a second message to provide a DH-encrypted challenge back to a client.
        /// </summary>
        Challenge = 2,
        /// <summary>
        /// Describes a third message returning a cryptographic signature from the client based on its credential.
        /// </summary>
        Response = 3,
        /// <summary>
        /// describes a fourth and final message with signature and session tweak issued by a responding host.
        /// </summary>
        Ticket = 4
    }
}
