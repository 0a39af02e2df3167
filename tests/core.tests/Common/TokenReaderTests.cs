/*
 * Checks the tokenizer's output, written as token class names with their values. It covers which
 * of several matching tokens wins, the rules that join pieces into URL, path and separated
 * strings, comments, quoted strings, and whitespace that is kept on request. Every list starts
 * with StartOfFile and ends with EndOfFile.
 */
using System.Linq;
using Common.Tokenization;
using Common.Tokens;
using Xunit;

namespace core.tests.Common;

public class TokenReaderTests
{
    static Token[] Read(string text, bool omitwhitespace = true)
    {
        var reader = new TokenReader();
        reader.Settings.OmitWhitespace = omitwhitespace;
        return reader.Read(text).ToArray();
    }

    /// <summary>
    /// Formats each token as TypeName(Value) and joins them with spaces, so a single assertion
    /// checks both kind and text.
    /// </summary>
    static string Describe(Token[] tokens) =>
        string.Join(" ", tokens.Select(t => t.GetType().Name + "(" + t.Value + ")"));

    [Fact]
    public void PrioritiesPreferFractionsAndSignedIntegers()
    {
        // A minus followed by a space is a separator, -4 is one signed integer, and a-b with no
        // spaces is a dashed string.
        Assert.Equal("StartOfFile() Identifier(x) EqualSign(=) DecimalFraction(1.25) DashSeparator(-) " +
            "DecimalInteger(3) DecimalInteger(-4) DashedString(a-b) EndOfFile()",
            Describe(Read("x = 1.25 - 3 -4 a-b")));
    }

    [Fact]
    public void RulesJoinUrlsAndSeparatedStrings()
    {
        var tokens = Read("see http://example.com/a/b?x=1&y=2, file.txt utf-8 *.log text/html");

        Assert.Equal("StartOfFile() Identifier(see) UrlString(http://example.com/a/b?x=1&y=2) CommaSeparator(,) " +
            "DottedString(file.txt) DashedString(utf-8) WildcardString(*.log) PathString(text/html) EndOfFile()",
            Describe(tokens));
        // The URL starts at position 4, right after "see ".
        Assert.Equal(4, tokens[2].Location.StartPosition);
    }

    [Fact]
    public void CommentsRunToTheirTerminatorAndAnOpenOneIsAToken()
    {
        var tokens = Read("/* it's a 'note' */ x\r\n/* open");

        Assert.Equal("StartOfFile() MultiLineCComment(/* it's a 'note' */) Identifier(x) " +
            "MultiLineCCommentInitiator(/*) Identifier(open) EndOfFile()", Describe(tokens));
        // The comment takes positions 0 to 18 and a space follows, so x starts at 20; its end, 21,
        // is one past its single character.
        Assert.Equal((20, 21), (tokens[2].Location.StartPosition, tokens[2].Location.EndPosition));
        // The unclosed comment is on the second line at column 0, so lines and columns both count
        // from 0.
        Assert.Equal((1, 0), (tokens[3].Location.Line, tokens[3].Location.Column));
    }

    [Fact]
    public void QuotedStringsUnescapeOnlyTheirOwnQuote()
    {
        // A doubled quote is unescaped only inside a string of the same quote, '' is an empty
        // string, and the lone quote in O'Brien becomes a SimpleSingleQuote between two
        // identifiers.
        Assert.Equal("StartOfFile() SingleQuotedString(it's  ok) DoubleQuotedString(say \"hi\") " +
            "SingleQuotedString() SingleQuotedString(a\"\"b) Identifier(O) SimpleSingleQuote(') Identifier(Brien) EndOfFile()",
            Describe(Read("'it''s  ok' \"say \"\"hi\"\"\" '' 'a\"\"b' O'Brien")));
    }

    [Fact]
    public void WhitespaceIsKeptWhenAsked()
    {
        Assert.Equal("StartOfFile() Identifier(a) InlineWhitespace( \t) Identifier(b) LineBreak(\r\n) EndOfFile()",
            Describe(Read("a \tb\r\n", omitwhitespace: false)));
    }
}
