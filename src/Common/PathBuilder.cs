namespace Common;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Repository and URL paths as sequences of names: "/a/b/" and "a\b" both give a, b.
/// StringExtensions.ToPath and ToRootedPath join them again.
/// </summary>
public static class PathBuilder
{
    private static readonly char[] _separators = { '/', '\\' };

    /// <summary>
    /// The names of a path, split at '/' and '\'; empty names (leading, trailing or doubled
    /// separators) are left out, so "/", "" and null give none.
    /// </summary>
    public static IEnumerable<string> Parse(string path) => (path ?? string.Empty).Split(_separators, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The path with one '/' between the two parts: "/Publications" and "x" give
    /// "/Publications/x", "/" and "x" give "/x".
    /// </summary>
    public static string Combine(string path, string relativepath) => UriConverter.Combine(path, relativepath);

    /// <summary>
    /// The URL with the path behind it, one '/' between them; with escape, each name of the path
    /// is URL-escaped.
    /// </summary>
    public static string CombineURL(string url, string path, bool escape)
    {
        var names = Parse(path ?? string.Empty);
        return UriConverter.Combine(url, escape ? names.Select(Uri.EscapeDataString) : names);
    }

    /// <summary>
    /// The path without its last <paramref name="levels"/> names: the path of the container
    /// that many levels up.
    /// </summary>
    public static string[] GetContainerPathElements(IEnumerable<string> path, int levels)
    {
        var names = path.ToArray();
        return names.Take(names.Length - levels).ToArray();
    }
}
