/*
 * Token class carrying a string value exposed through a read-only property.
 */
using Common.Tokenization;

namespace Common.Tokens
{
    public interface GeneralString : TokenClass
    {
        string Value { get; }
    }
}
