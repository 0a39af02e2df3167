/*
 * Exercises the command line parser the way three hosts set it up: options registered with a value
 * count and alias patterns, plus either a catch-all rule for other words or none. It checks
 * parsing of an argument array and of a single tokenized line. It also checks stopping at the
 * first non-option word and rejecting unknown options or options missing their value.
 */
using System;
using System.Collections.Generic;
using Common;
using Xunit;

namespace core.tests.Common;

public class VersatileCommandLineParserTests
{
    [Fact]
    public void HostArgumentsAndCommandFileLine()
    {
        // As the host program sets it up: options with values, and every other word an action.
        string config = null;
        var properties = new List<string>();
        var actions = new List<string>();
        bool verbose = false;
        var parser = new VersatileCommandLineParser();
        // The first argument is how many following words the option takes; the action receives
        // them as an array, and the aliases are separated by a bar.
        parser.AddOptionRule(0, "-v|--verbose", _ => verbose = true);
        parser.AddOptionRule(1, "-c|--configuration", a => config = a[0]);
        parser.AddOptionRule(1, "-p|--property", a => properties.Add(a[0]));
        parser.AddNonOptionRule(a => { actions.Add(a); return true; });

        parser.Parse(new[] { "-v", "-c", "host.config", "run" });
        // A command file line goes through the tokenizer, so quoted values keep their spaces.
        var unhandled = parser.Parse("--property 'Name=a b' -c \"my host.config\" status");

        Assert.True(verbose);
        Assert.Equal("my host.config", config);
        Assert.Equal(new[] { "Name=a b" }, properties);
        Assert.Equal(new[] { "run", "status" }, actions);
        // The string overload returns the unhandled rest as a string, empty here because the
        // non-option rule accepted status.
        Assert.Equal("", unhandled);
    }

    [Fact]
    public void ShellStopsAtFirstCommandWord()
    {
        string repository = null;
        var parser = new VersatileCommandLineParser { StopAfterNonOption = true };
        parser.AddOptionRule(1, "-r", a => repository = a[0]);
        parser.AddOptionRule(0, "-v|--verbose", _ => { });

        var rest = parser.Parse(new[] { "-v", "-r", "cube://host/x", "ls", "-r", "-l" });

        Assert.Equal("cube://host/x", repository);
        // Once ls stops parsing, the later -r and -l are handed back untouched rather than read as
        // options.
        Assert.Equal(new[] { "ls", "-r", "-l" }, rest);
    }

    [Fact]
    public void SqlShellRejectsUnknownOptionsAndMissingValues()
    {
        string datafile = null;
        var parser = new VersatileCommandLineParser();
        parser.AddOptionRule(0, "import", _ => { });
        parser.AddOptionRule(1, "-d", a => datafile = a[0]);

        // With no non-option rule, extra is returned in the array instead of throwing.
        Assert.Equal(new[] { "extra" }, parser.Parse(new[] { "import", "-d", "data/shop.vdb", "extra" }));
        Assert.Equal("data/shop.vdb", datafile);
        Assert.Throws<ArgumentException>(() => parser.Parse(new[] { "-x" }));
        // -d needs one value and none follows it, which throws just as the unknown -x does.
        Assert.Throws<ArgumentException>(() => parser.Parse(new[] { "import", "-d" }));
    }
}
