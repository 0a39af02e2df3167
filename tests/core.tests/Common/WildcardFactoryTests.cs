/*
 * Checks that a list of wildcard patterns builds a regex that matches whole names
 * case-insensitively, with ? standing for exactly one character.
 */
using Common;
using Xunit;

namespace core.tests.Common;

public class WildcardFactoryTests
{
    [Fact]
    public void ListEntriesMatchWholeNamesIgnoringCase()
    {
        var regex = WildcardFactory.BuildWildcardsFromList("*.txt; a?,|");

        Assert.Matches(regex, "notes.TXT");
        Assert.Matches(regex, "ab");
        Assert.DoesNotMatch(regex, "abc");
        Assert.DoesNotMatch(regex, "notes.txt.bak");
    }
}
