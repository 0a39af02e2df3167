namespace Serialization.BER
{
    /// <summary>
    /// Identify a stream event while reading and parsing BER tag data.
    /// </summary>
    public enum TLVParseEvent
    {
        /// <summary>
        /// Error occurred while parsing BER.
        /// </summary>
        ERROR = 0,
        /// <summary>
        /// A tag header was identified and read.
        /// </summary>
        READ = 1,
        /// <summary>
        /// A constructed tag is being walked into.
        /// </summary>
        ENTER = 2,
        /// <summary>
        /// A constructed tag is being walked out of.
        /// </summary>
        LEAVE = 3,
        /// <summary>
        /// A primitive tag was read.
        /// </summary>
        VALUE = 4,
        /// <summary>
        /// End of BER stream encountered.
        /// </summary>
        EOF = 5,
    };
}
