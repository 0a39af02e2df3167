/*
 * Tests how CommandDictionary maps leading keywords to syntax types. Lookup builds a dictionary
 * over the nested classes, trimming "Syntax" from their names. It returns the single result when
 * the selection is conclusive, and otherwise the lowest-ranked candidate, or null if there is
 * none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Commands;
using Xunit;

namespace core.tests.Common;

public class CommandDictionaryTests
{
    class CreateTableSyntax { }
    class CreateProcedureSyntax { }
    /// <summary>
    /// The priority attribute makes this type win among equal "create" matches.
    /// </summary>
    [CommandSelectionPriority(1)] class CreateSchemaSyntax { }
    class BeginSyntax { }
    class BeginTransactionSyntax { }
    class ExecuteSyntax { }
    class SelectSyntax { }

    /// <summary>
    /// The dictionary as the SQL parser builds it (class names without "Syntax"), and its lookup:
    /// the one result, else the best ranked.
    /// </summary>
    static Type Lookup(params string[] words)
    {
        var dictionary = new CommandDictionary();
        dictionary.AddTrimSuffixes("Syntax");
        dictionary.AddTypes(new[] { typeof(CreateTableSyntax), typeof(CreateProcedureSyntax), typeof(CreateSchemaSyntax),
            typeof(BeginSyntax), typeof(BeginTransactionSyntax), typeof(ExecuteSyntax), typeof(SelectSyntax) });

        var selection = dictionary.Select(words, null);
        if (selection.IsConclusive)
            return selection.Results.First().SyntaxType;
        // Ordering is ascending by Rank, so the smallest rank is taken.
        return selection.Results.OrderBy(e => e.Rank).Select(e => e.SyntaxType).FirstOrDefault();
    }

    [Fact]
    public void SelectsTheStatementOfTheLeadingKeywords()
    {
        // Keywords match regardless of case.
        Assert.Equal(typeof(CreateTableSyntax), Lookup("CREATE", "table"));
        Assert.Equal(typeof(CreateProcedureSyntax), Lookup("create", "procedure"));
        Assert.Equal(typeof(BeginSyntax), Lookup("begin"));
        Assert.Equal(typeof(BeginTransactionSyntax), Lookup("begin", "transaction"));
        // "exec" selects ExecuteSyntax, so a shortened keyword still finds its entry.
        Assert.Equal(typeof(ExecuteSyntax), Lookup("exec"));
        // Words beyond a type's name give no result, although SelectSyntax exists.
        Assert.Null(Lookup("select", "distinct"));
        Assert.Null(Lookup("drop"));
    }

    [Fact]
    public void PriorityDecidesBetweenEqualMatches()
    {
        // "create" alone matches three types equally. The priority attribute decides between them.
        Assert.Equal(typeof(CreateSchemaSyntax), Lookup("create"));
    }
}
