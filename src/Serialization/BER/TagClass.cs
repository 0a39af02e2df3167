namespace Serialization.BER
{
    /// <summary>
    /// Identify the class of a BER tag.
    /// </summary>
    public enum TagClass
    {
        /// <summary>
        /// Values follow the two-bit class field of an identifier octet, so their order must not
        /// change.
        /// </summary>
        UNIVERSAL = 0,
        APPLICATION = 1,
        CONTEXT = 2,
        PRIVATE = 3,
    }
}
