/*
 * Handshake operation codes: validate is zero and challenge is one.
 */
namespace Communication.Server.DIGID.Messages {
    public enum HandshakeOpCode {
        validate = 0,
        challenge = 1,
    }
}
