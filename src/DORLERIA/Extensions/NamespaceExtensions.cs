/*
 * Convenience operations over INamespaceIO: writing change sets; reading entry stats, children or
 * snapshots through Read with ReadOptions; opening content streams; and deriving an ID, URI or
 * repository from optional interfaces the namespace may implement. Stat lookups read with
 * MaximumDepth 0 and IncludeSelf and take the last returned element. OpenStream builds on those
 * lookups, choosing between dynamic content and content resolved through the namespace's
 * repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using DORLERIA.Streams;
using Common;
using static Common.StringExtensions;

namespace DORLERIA.Extensions
{
  public static partial class NamespaceExtensions
  {
    /// <summary>
    /// Writes the sets in sequence order; an exception from one write stops the rest.
    /// </summary>
    public static void Write( this INamespaceIO n, IEnumerable<ChangeSet> csetlist)
    {
      foreach (var cset in csetlist)
      {
        n.Write(cset);
      }
    }


    public static T WithChangeSet<T>( this T n, ChangeSet cset)
      where T:INamespaceIO
    {
      n.Write(cset);
      return n;
    }


    public static INamespaceNode ToNode(this INamespaceIO n) => new NamespaceNode(n);


    /// <summary>
    /// A labelled namespace returns its label. Otherwise the ID embeds GetHashCode, so it is only
    /// as distinct as that hash.
    /// </summary>
    public static string GetID(this INamespaceIO argument)
    {
      if (argument is INamespaceWithLabel nsl)
        return nsl.Label;
      return $"X3422-02/{argument.GetHashCode()}";
    }
  }



  partial class NamespaceExtensions
  {
    /// <summary>
    /// Unlike the sequence overload, the found change is returned without Clone.
    /// </summary>
    public static Change? GetStats(this INamespaceIO io, string path)
      => io.Read(
          new(){ Path = path.SplitPath(), MaximumDepth = 0, IncludeSelf = true, }
        )?.Elements?.LastOrDefault();


    public static bool Exists(this INamespaceIO io, string path)
      => Exists(io, path.SplitPath());


    /// <summary>
    /// True only when an entry exists and its kind is user-visible; entries of other kinds count as
    /// absent.
    /// </summary>
    public static bool Exists(this INamespaceIO io, IEnumerable<string> path)
    {
      bool result = false;
      var stats = io.GetStats( path );
      if ((stats != null) && stats.Kind.IsUserVisible())
      {
        result = true;
      }
      return result;
    }


    public static Change? GetStats(this INamespaceIO io, IEnumerable<string> path)
    {
      var stats = io.Read(
        new(path) { MaximumDepth = 0, IncludeSelf = true, }
      )?.Elements?.LastOrDefault();
      stats = stats == null ? null : stats.Clone();
      return stats;
    }



    /// <summary>
    /// Depth 0 without IncludeSelf reads the entries directly under path.
    /// </summary>
    public static ChangeSet GetChildren( this INamespaceIO n, string path = null)
      => n.Read( new() { Path = path.SplitPath(), MaximumDepth = 0  } );


    public static ChangeSet GetChildren( this INamespaceIO n, IEnumerable<string> path)
      => n.Read( new(path) { MaximumDepth = 0  } );


    public static ChangeSet GetSnapshot( this INamespaceIO n, string path = null)
      => n.Read( new() { Path = path.SplitPath(),  } );


    /// <summary>
    /// Neither snapshot overload sets MaximumDepth, so the read uses the ReadOptions default depth.
    /// </summary>
    public static ChangeSet GetSnapshot(
      this INamespaceIO n,
      IEnumerable<string> path,
      bool includeself = false,
      bool includedeleted = false
      )
      => n.Read( new(path)
        {
          IncludeSelf = includeself,
          IncludeDeleted = includedeleted,
        }
        );


    /// <summary>
    /// Throws FileNotFoundException when the path has no entry or its content yields no stream.
    /// </summary>
    public static Stream OpenStream( this INamespaceIO n, string path)
    {
      var content = OpenStream( n, n.GetStats( path ) );
      if (content == null)
        throw new FileNotFoundException("unable to resolve path \"" + path + "\" to a stream.");
      return content;
    }


    public static Stream OpenStream( this INamespaceIO n, IEnumerable<string> path)
    {
      var content = OpenStream( n, n.GetStats( path ) );
      if (content == null)
      {
        // The message names the namespace, followed by the path joined with slashes.
        var text = "["+n+"]" + path.ToSeparatorList("/");
        throw new FileNotFoundException($"unable to resolve path {text.Quote()} to a stream.");
      }
      return content;
    }


    /// <summary>
    /// Returns null for a null change or for content of any other kind, and the public overloads
    /// turn that null into FileNotFoundException. A warning is logged on every call.
    /// </summary>
    private static Stream? OpenStream( this INamespaceIO n, Change? c)
    {
      Stream? result  = null;
      Log.Warning("TODO: [NamespaceExtensions.OpenStream] deprectroute!!");
      if (c != null)
      {
        // Dynamic content opens its stream directly, and the content object is registered with the
        // current DisposalContext if one exists. Content whose IsDynamic is false can still take
        // the stream-content branch.
        if (c.Content is IDynamicStreamContent dc && dc.IsDynamic)
        {
          result = ((IDynamicStreamContent)(c.Content)).GetContent();
          if (DisposalContext.HasCurrent)
          {
            DisposalContext.Current.AddDisposal(dc);
          }
          else
          {
            Log.Warning("[NamespaceExtensions] opened dynamic stream without a [DisposalContext].");
          }
        }
        else if (c.Content is IStreamContent sc)
        {
          // Other stream content is resolved through the namespace's repository, and the call
          // throws when there is none.
          var repository = default(IStreamRepository);
          if (n is INamespaceWithRepository n1)
          {
            repository = (IStreamRepository)n1.Repository;
          }
          else
          {
            Log.Warning("namespace [{0}] does not support [INamespaceWithRepository].", n);
          }
          if (repository == null) throw new System.Exception("[OpenStream] no repository available for content stream.");
          result = new ContentSourceParser(repository).Parse(sc);
        }
      }
      return result;
    }


    /// <summary>
    ///   Retrieves an unique identifier (URI) for a namespace.
    /// </summary>
    public static string GetURI(this INamespaceIO argument)
    {
      string result;
      // A namespace that implements INamespaceWithURI must supply a non-blank URI or this throws.
      // Other namespaces get a synthetic URI built from GetID.
      if (argument is INamespaceWithURI ns)
      {
        result = ns.URI;
        if (string.IsNullOrWhiteSpace(result))
        {
          throw new ArgumentException(
            "E3422-01: namespace I/O [" + argument
            + "] was missing an URI."
            );
        }
      }
      else
      {
        result = $"quasadex:namespace:unidentified:{argument.GetID()}";
      }
      return result;
    }


    /// <summary>
    /// Null when the namespace doesn't implement INamespaceWithRepository.
    /// </summary>
    public static IStreamRepository? GetRepository(this INamespaceIO n)
      => (n is INamespaceWithRepository nr) ? (IStreamRepository)nr.Repository : null;
  }
}
