namespace Common.Tokens
{
    /// <summary>
    /// Marks a class of tokens that is not a branch of the Token hierarchy; the token kind of each such interface is named in TokenKind.
    /// </summary>
    public interface TokenClass
    {
    }
}
