/*
 * Defines the compression and protection methods, element and segment codes, and segment formats
 * used for stored streams.
 */
namespace DORLERIA.Streams.Data
{
    public enum CompressionMethod
    {
        None = 0,
        GZIP = 1,
    }

    /// <summary>
    /// Carries the PersistedEnumValues attribute, as SegmentCode does; the other enums in this file
    /// do not.
    /// </summary>
    [Common.PersistedEnumValues]
    public enum ElementCode
    {
        Unused = 0,
        ContentKey = 1,
        ContentLength = 2,
        RepositoryURI = 3,
        SegmentMap = 4,
    }

    public enum ProtectionMethod
    {
        None = 0,
        SP4253 = 1,
    }

    [Common.PersistedEnumValues]
    public enum SegmentCode
    {
        /// <summary>
        /// FileLength is 0, so a default SegmentCode reads as FileLength rather than as an unset
        /// code.
        /// </summary>
        FileLength = 0,
        Format = 1,
        FileOffset = 2,
        StreamOffset = 3,
        StreamLength = 4,
        ContentKey = 5,
        StreamKey = 6,
        ProtectionMethod = 7,
        CompressionMethod = 8,
        RepositoryURI = 9,
        Locator = 10,
        ContentOffset = 11,
        ContentLength = 12,
    }

    public enum SegmentFormat
    {
        Content = 0,
        LocatorData = 1,
    }
}
