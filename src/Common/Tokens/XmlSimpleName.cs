namespace Common.Tokens
{
    /// <summary>
    /// Marks tokens that may stand for a simple XML name.
    /// </summary>
    public interface XmlSimpleName : TokenClass
    {
    }
}
