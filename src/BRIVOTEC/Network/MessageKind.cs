/*
 * Numeric codes that distinguish message kinds, grouped by hexadecimal range from consensus
 * operations up to network-level status messages.
 */
namespace BRIVOTEC.Network
{
    public enum MessageKind
    {
        Unspecified = 0x00,
        Insert =  0x01,
        Congregate =  0x02,
        Master = 0x5,
        Synchronize = 0x11,
        Quota = 0x12,
        Ping = 0x13,
        QUERY = 0x21,
        ATTACH = 0x22,
        RETAIN = 0x23,
        SUBSCRIBE = 0x30,
        NOTIFY = 0x31,
        MANIFEST = 0x32,
        StatusMessage = 0x51,
        CertificateMessage = 0x52,
        StorageMessage = 0x53,
        ReplicationMessage = 0x54,
        ClientAuthenticationMessage = 0x55,
        ClientStatus = 0x56,
        ControlInterface = 0x57,
        FailureMessage = 0x5F,
        ManagementInformation = 0x81,
        /// <summary>
        /// From here on the values exceed 0xFF, so any field that carries a kind needs at least 16
        /// bits.
        /// </summary>
        NetworkStatus = 0x0100,
        TransmissionStatus = 0x0101,
        ServiceStatus = 0x0102,
        AuthenticationMessage = 0x0103
    }
}
