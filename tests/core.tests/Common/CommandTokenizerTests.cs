/*
 * Tests that the tokenizer splits on whitespace, groups quoted text, reads doubled quotes as one,
 * and keeps an unterminated quote to the end of the line.
 */
using Common;
using Xunit;

namespace core.tests.Common;

public class CommandTokenizerTests
{
    [Fact]
    public void QuotesGroupAndDoubledQuotesStandForThemselves()
    {
        var tokenizer = new CommandTokenizer();

        // A mount-table line as its serializer writes it: Quote() doubles embedded quotes.
        var user = "o'brien x";
        Assert.Equal(new[] { "/data", "coll:x", "-u", user, "-r", "one" },
            tokenizer.Split("/data coll:x -u " + user.Quote() + " -r one"));

        // '' gives an empty token, "" inside double quotes gives one quote, a tab separates tokens
        // and backslashes stay as they are.
        Assert.Equal(new[] { "Name=a b", "", "say \"hi\"", @"C:\dir" },
            tokenizer.Split("  Name='a b' '' \"say \"\"hi\"\"\"\t C:\\dir "));
        Assert.Equal(new[] { "open", "rest of line" }, tokenizer.Split("open 'rest of line"));
        // Whitespace alone gives no tokens.
        Assert.Empty(tokenizer.Split("   "));
    }
}
