namespace DRATAVEL.Data
{
    /// <summary>
    /// Access control permission (access granted) levels
    /// </summary>
    /// <remarks>Choose symbol values that follow a consistent 8 bit hexa-decimal code</remarks>
    public enum PermissionLevel
    {
        /// <summary>
        /// Permission level 0: no access to the object is granted
        /// </summary>
        None = 0,

        /// <summary>
        /// Permission level 1: content read access
        /// </summary>
        /// <remarks>
        /// match to attach access level 1
        /// </remarks>
        ContentRead = 0x01,

        /// <summary>
        /// Permission level x2 content write access
        /// </summary>
        /// <remarks>
        /// content uploads permission
        /// includes read access
        /// </remarks>
        ContentWrite = 0x02,

        /// <summary>
        /// Permission level x10 active principal
        /// </summary>
        /// <remarks>For attachment signing</remarks>
        AttachmentSigner = 0x10,
        /// <summary>
        /// Permission level x11 Anchor read permission
        /// </summary>
        /// <remarks>Match to attach access level 2</remarks>
        AttachmentRead = 0x11,
        /// <summary>
        /// Permission level x12 Anchor write permission
        /// </summary>
        AttachmentWrite = 0x12,

        /// <summary>
        /// Permission level x22 synchronization role
        /// </summary>
        ManifestRegister = 0x22,
        /// <summary>
        /// 0xFFFF covers every level; the other levels use the low byte only.
        /// </summary>
        All = 0xFFFF
    }
}
