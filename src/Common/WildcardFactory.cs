/*
 * Turns shell-style wildcards into one anchored, case-insensitive Regex in which '*' matches any
 * run of characters, '?' matches exactly one character, and every other character is literal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Common;

public static class WildcardFactory
{
    public static Regex BuildWildcards(IEnumerable<string> wildcards)
    {
        StringBuilder build = new();

        // Each pattern becomes one alternative of a group, so "*.txt" and "a?c" give
        // ^(.*\.txt|a.c)$. An empty list yields ^()$, which matches only the empty string.
        build.Append("^(");
        bool first = true;
        foreach (string wildcard in wildcards)
        {
            if (!first)
            {
                build.Append('|');
            }
            else
            {
                first = false;
            }
            foreach (char c in wildcard)
                if (c is '*')
                {
                    build.Append(".*");
                }
                else if (c is '?')
                {
                    build.Append(".");
                }
                else
                {
                    build.Append(Regex.Escape(c.ToString()));
                }
        }
        build.Append(")$");

        return new Regex(build.ToString(), RegexOptions.IgnoreCase);
    }

    public static Regex BuildWildcardsFromList(string list)
    {
        // Splits on ';', ',', space or '|' and drops empty items, so "*.cs; *.txt" yields two
        // patterns.
        return BuildWildcards(list.Split(new[] { ';', ',', ' ', '|' })
            .Select(u => u.Trim()).Where(u => 0 < u.Length));
    }

    public static Regex BuildWildcards(string wildcard)
    {
        return BuildWildcards(new[] { wildcard });
    }
}
