namespace Serialization.BER
{
    /// <summary>
    /// Identify the format of the data held by a BER tag.
    /// </summary>
    public enum TagDataFormat
    {
        /// <summary>
        /// Zero is left as undefined so an unset value never reads as a real format.
        /// </summary>
        undefined = 0,
        binary = 1,
        text = 2,
        integer = 3,
        date = 4,
        objectidentifier = 5,
    }
}
