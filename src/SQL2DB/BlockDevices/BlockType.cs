/*
 * Block type tags, each the character code of one letter; Unspecified is the NUL character, value
 * 0.
 */
namespace SQL2DB.BlockDevices
{
    [Common.PersistedEnumValues]
    public enum BlockType
    {
        Unspecified = (int)'\0',

        StartingBlock           = (int)'S', // 0x53
        FileHeader              = (int)'F', // 0x46
        FileData                = (int)'D', // 0x44
        ProtectionKey           = (int)'C', // 0x43
        ProtectionVerifier      = (int)'V' // 0x56
    };
}
