using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace Communication.Interfaces
{
/// <summary>
/// Class to support handler mapping on server side.
/// </summary>
public class HttpHandlerMapping
{
    public string Path { get; set; }
    public Type HandlerType { get; set; }
}

/// <summary>
/// Parser for HTTP request path ...
/// </summary>
public class HttpVirtualPath
{
    public readonly HttpVirtualPath Prefix;
    public readonly string[] Path;

    public bool HasTrailingPathSeparator { get; set; }

    /// <summary>
    /// The trailing slash is recorded separately because parsing yields only the segments.
    /// </summary>
    public HttpVirtualPath(string path,HttpVirtualPath prefix=null)
    {   HasTrailingPathSeparator = path.EndsWith("/");
        Path = PathBuilder.Parse(path).ToArray();
        Prefix = prefix;
    }

    public HttpVirtualPath(IEnumerable<string> path, HttpVirtualPath prefix=null) { Path = path.ToArray(); Prefix = prefix; }

    /// <summary>
    /// Example: prefix "a" with path b/c prints "[/a]/b/c"; without a prefix it prints "/b/c".
    /// </summary>
    public override string ToString() { return Prefix != null ? "[" + Prefix + "]" + "/" + Path.ToSeparatorList("/")
                                                               : "" + "/" + Path.ToSeparatorList("/"); }

    /// <summary>
    /// The prefix is left out; an empty path gives "/" or "".
    /// </summary>
    public string GetRelative(bool withleadingseparator) { return (withleadingseparator ? "/" : "") + Path.ToSeparatorList("/"); }
}

/// <summary>
/// DAV methods require some content format hint ...
/// </summary>
public abstract class DAVContentFormat { }

/// <summary>
/// Typical default presentation ...
/// </summary>
public sealed class DAVDefaultFormat : DAVContentFormat { }

/// <summary>
/// DAV web client stuff ...
/// </summary>
public sealed class DAVDownloadFormat : DAVContentFormat { }

/// <summary>
/// Directory listing format ...
/// </summary>
public sealed class DAVDirectoryListingFormat : DAVContentFormat { }

/// <summary>
/// Metadata format ...
/// </summary>
public sealed class DAVMetadataFormat : DAVContentFormat { }
}
