namespace Common.Tokens
{
    /// <summary>
    /// Marks punctuation tokens that end or divide a phrase. Not a TokenClass: TokenKind names no
    /// kind for it.
    /// </summary>
    public interface Interpunction
    {
    }
}
