namespace Common.Tokens
{
    /// <summary>
    /// Priorities given to the <see cref="Tokenization.Attributes.RegularExpressionAttribute"/> of the
    /// token classes. Where several expressions match at the same position, the higher priority wins,
    /// and among equal priorities the longer match.
    /// </summary>
    public static class TokenPriority
    {
        /// <summary>
        /// The priority of a plain token; the same as the attribute's default.
        /// </summary>
        public const int SimpleToken = 10;

        /// <summary>
        /// Numbers with a fraction win over the integer part they start with.
        /// </summary>
        public const int NumberPriority = 20;
    }
}
