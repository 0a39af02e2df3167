/*
 * Tests base32 text: encoding follows RFC 4648 without padding, decoding ignores case, and text
 * that no byte count can produce is refused.
 */
using Common;
using Common.Exceptions;
using DORLERIA.Serialization;
using Xunit;

namespace core.tests.Common;

public class Base32EncodingTests
{
    /// <summary>
    /// "fooba" is 40 bits, so exactly 8 characters. "foobar" is 48 bits, so 10 characters, with 2
    /// fill bits.
    /// </summary>
    [Theory]
    [InlineData("fooba", "MZXW6YTB")]
    [InlineData("foobar", "MZXW6YTBOI")]
    public void DigestTextFollowsRfc4648WithoutPadding(string data, string text)
    {
        var bytes = System.Text.Encoding.ASCII.GetBytes(data);

        Assert.Equal(text, DigestEncoding.Encode(bytes));
        Assert.Equal(bytes, Base32Encoding.GetBytes(text));
        Assert.Equal(bytes, Base32Encoding.GetBytes(text.ToLowerInvariant()));
    }

    [Theory]
    [InlineData("MZXW6YTBOJ")] // fill bits not zero
    [InlineData("MZXW6YTBO")]  // no byte count gives 9 characters
    [InlineData("MZXW1")]      // '1' is not in the alphabet
    [InlineData(null)]
    public void TextThatNoBytesGiveIsRejected(string text)
    {
        // TryGetBytes returns false for the same inputs on which GetBytes throws, null included.
        Assert.False(Base32Encoding.TryGetBytes(text, out _));
        Assert.Throws<Base32EncodingException>(() => Base32Encoding.GetBytes(text));
    }

}
