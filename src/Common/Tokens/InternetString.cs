namespace Common.Tokens
{
    /// <summary>
    /// Marks tokens that may stand for an internet name: a dotted name, a URL or an e-mail address.
    /// </summary>
    public interface InternetString : TokenClass
    {
    }
}
