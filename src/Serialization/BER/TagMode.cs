namespace Serialization.BER
{
    /// <summary>
    /// Identify the set of tag rules applied to BER data.
    /// </summary>
    public enum TagMode
    {
        /// <summary>
        /// X690 is the default because it is zero, and EMV must be chosen explicitly.
        /// </summary>
        X690 = 0,
        EMV = 1,
    }
}
