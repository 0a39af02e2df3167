namespace Common.Tokens
{
    /// <summary>
    /// Marks token classes that the reader does not match by default, only in their context (the escapes inside a quoted string).
    /// </summary>
    public interface NonDefault : TokenClass
    {
    }
}
