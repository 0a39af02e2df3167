namespace Common.Tokens
{
    /// <summary>
    /// Marks the wildcard characters of a wildcard pattern.
    /// </summary>
    public interface Wildcard : TokenClass
    {
    }
}
