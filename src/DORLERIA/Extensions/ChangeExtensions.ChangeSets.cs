/*
 * Extension methods that reshape change-set trees. They can wrap all top-level changes under a new
 * path, cut out the changes beneath a path, or copy a set through a per-change filter callback.
 * Filter is the shared tree walker: it drives an explicit stack of StackEntry enumerators, lets
 * the callback inspect and replace each change, and copies only accepted changes. Several methods
 * here reuse it, either to rewrite stream content or merely to visit every change. Copies start
 * from CloneHeader, which carries header fields but no elements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DORLERIA.Changes;
using DORLERIA.Comparers;
using DORLERIA.Content;
using DORLERIA.Content.Attributes;
using DORLERIA.Content.Streams;
using DORLERIA.Namespaces;
using DORLERIA.Serialization;
using DORLERIA.Streams;
using Common;
using static Common.StringExtensions;
using DiagnosticFunc = System.Func<
    DORLERIA.Changes.Change,
    bool
>;

namespace DORLERIA.Extensions
{
  partial class ChangeExtensions
  {
    public static ChangeSet? PrependPath(
      this ChangeSet cset,
      string path
      )
      => PrependPath(cset, PathBuilder.Parse(path), Template.invalid);


    /// <summary>
    /// Wraps the set's top-level changes in one new change per path name. For example, path [a, b]
    /// over elements x and y gives a new set holding a{b{x, y}}. A null or empty path returns cset
    /// itself rather than a copy.
    /// </summary>
    public static ChangeSet? PrependPath(
      this ChangeSet cset,
      IEnumerable<string> path,
      Template kind = Template.invalid
      )
    {
      ChangeSet? result;
      Change? c = null;
      if ((path == null) || !path.Any())
      {
        result = cset;
      }
      else
      {
        result = cset.CloneHeader();

        // Reversed order builds from the innermost name outward. The first change created receives
        // all of cset's elements, and each later one wraps the previous one.
        foreach (var name in path.Reverse())
        {
          var ccbase = ChangeSetFactory.Any(name, kind);
          if ( c == null )
            ccbase = ccbase.WithElements(cset.Elements);
          else
            ccbase = ccbase.WithElement(c);

          c = ccbase;
        }

        // Only the outermost wrapper is added, since it carries the rest of the chain.
        result.AddElement(c);
      }

      return result;
    }


    /// <summary>
    ///   Filters the specified pseudo-namespace to a single entry.
    /// </summary>
    public static ChangeSet? FilterPath(
      this ChangeSet cset,
      IEnumerable<string> path
      )
    {
      // Each stack entry enumerates one tree level; stack depth minus one is the index of the path
      // name matched at that level.
      var stack   = new Stack<StackEntry>();
      var fac     = new FileNameComparer();
      var pathfrg = path.ToArray();

      var result  = cset.CloneHeader();

      stack.Push(new(cset.Elements));
      do
      {
        var sentry = stack.Peek();
        if (sentry.It.MoveNext())
        {
          var depth = stack.Count - 1;
          if (depth < pathfrg.Length)
          {
            // Names are compared with FileNameComparer, and every matching sibling is descended,
            // not just the first.
            if (0 == fac.Compare(sentry.Name, pathfrg[depth]))
            {
              stack.Push(new(sentry.It.Current.Elements));
            }
          }
          else
          {
            // Once the stack is deeper than the path, each change at that level is copied in
            // directly. For path [a, b], the children of a/b become the result's top-level
            // elements without the a and b wrappers. An empty path therefore copies every
            // top-level change.
            result.AddElement(sentry.It.Current);
          }
        }
        else
        {
          stack.Pop();
        }
      }
      while (0 < stack.Count);

      return result;
    }



    /// <summary>
    /// Copies the tree, keeping only changes the callback accepts. A rejected change drops its
    /// whole subtree, because its children are never pushed.
    /// </summary>
    public static ChangeSet? Filter(
      this ChangeSet cset,
      ChangeSetFilter filter,
      bool includeancestors = false
      )
    {
      var result = cset.CloneHeader();
      Contract.Assert(result != null);

      // A null filter keeps every change.
      filter ??= (ChangeSetFilterArgs c) => true;

      var stack = new Stack<StackEntry>();
      stack.Push(
        new(cset.Elements)
        {
          Result = result,
        }
        );

      // One args instance is reused for every callback, so values seen in one call are overwritten
      // in the next.
      var cbargs          = new ChangeSetFilterArgs();
      cbargs.ChangeSet    = cset;
      do
      {
        var sentry = stack.Peek();
        if (sentry.It.MoveNext())
        {
          var cx = sentry.It.Current;
          // Path is a lazy query over the live stack. It reads from root to the current level and
          // ends with the current change's own name, so it only holds while the callback runs.
          cbargs.Path         = stack.Reverse().Select(e =>e.Name);
          cbargs.Change       = cx;
          if (includeancestors)
          {
            // Skip(1) drops the current level, leaving parent changes from nearest to root.
            // Without includeancestors this field is never assigned here.
            cbargs.Ancestors = stack.Skip(1).Select(e => e.It.Current).ToArray();
          }
          if (filter(cbargs))
          {
            // The callback may replace args.Change, and the copy is made of that replacement;
            // children are still taken from the original cx.
            var cy = cbargs.Change.Clone();
            Contract.Assert(cy != null);
            sentry.Result!.AddElement( cy );
            // The pushed entry targets the copy, so accepted children land inside it.
            stack.Push(new StackEntry(cx.Elements){ Result = cy });
          }
        }
        else
        {
          stack.Pop();
        }
      }
      while (0 < stack.Count);

      return result;
    }

    /// <summary>
    /// Copies header fields only; the result starts with no elements.
    /// </summary>
    public static ChangeSet CloneHeader(this ChangeSet original)
    {
      var result = ChangeSetFactory.CreateChangeSet();
      result.Author = original.Author;
      result.ChangeTime = original.ChangeTime;
      result.ID = original.ID;
      result.Repository = original.Repository;
      result.AllowAggregate = original.AllowAggregate;
      result.BindingSource = original.BindingSource;
      result.Origin = original.Origin;
      return result.WithSource(original.Source);
    }

    public static ChangeSet Clone(this ChangeSet original)
      => CloneHeader(original).WithElements(original.Elements);

    /// <summary>
    /// rn is split into a container path and a name. The new change is wrapped in one
    /// Template.invalid change per container name, then added to cset itself, which is returned.
    /// </summary>
    public static ChangeSet AddElement(this ChangeSet cset, string rn, Template kind = Template.directory, object? content = null)
    {
      var rnparts = PathOperations.SplitPathInfo(rn);
      var ccnew = new Change(rnparts.Name, kind).WithContent(content);
      ccnew = ccnew.PrependPath( rnparts.Container );
      cset.AddElement(ccnew);
      return cset;
    }

    public static ChangeSet WithNoTimes(this ChangeSet original)
      => CloneHeader(original)
        .WithChangeTime(null)
        .WithElements(original.Elements.WithNoTimes())
        ;


    /// <summary>
    /// Unlike WithNoTimes, only directory changes and their subtrees lose times; the set's own
    /// change time is cleared either way.
    /// </summary>
    public static ChangeSet WithNoDirectoryTimes(this ChangeSet original)
      => CloneHeader(original)
        .WithChangeTime(null)
        .WithElements(original.Elements.WithNoDirectoryTimes())
        ;


    /// <summary>
    /// Assigns the repository on cset in place and returns the same instance.
    /// </summary>
    public static ChangeSet? WithRepository(this ChangeSet cset, IStreamRepository repository)
    {
      cset.Repository = repository;
      return cset;
    }


    /// <summary>
    /// Visits every change through Filter and assigns the repository to stream content that has
    /// none. The assignment is made on the content object; the returned value is the filtered copy.
    /// </summary>
    public static ChangeSet? WithRepositoryDEPREC(this ChangeSet cset, IStreamRepository repository)
      => cset.Filter(
        (e) =>
        {
          if (e.Change.Content is IStreamContent sc)
            if (sc.SelectedRepository == null)
              sc.SetSelectedRepository(repository);
          return true;
        }
        );
    /// <summary>
    /// Stream content with a Source is replaced by static content holding only its original digest
    /// and size. The replacement is handed back through args.Change so that Filter copies it.
    /// </summary>
    public static ChangeSet? WithDigestOnlyStreamContent(this ChangeSet cset)
      => cset.Filter(
        args =>
        {
          var change = args.Change;
          if (
            change.Content is IStreamContent sc
            &&
            (sc.Source != null)
            )
          {
            sc = new StaticStreamContent(sc.OriginalDigest, sc.FileSize, null);
            args.Change = change.WithContent(sc);
          }
          return true;
        }
        );


    /// <summary>
    /// Filter serves only as a walker here. Its copied set is discarded, and the list gathers
    /// stream content from every change in depth-first order.
    /// </summary>
    public static IEnumerable<IStreamContent> ExtractStreamContents(this ChangeSet cset)
    {
      List<IStreamContent> result = new List<IStreamContent>();
      _ = cset.Filter(
        (ChangeSetFilterArgs args) =>
        {
          if (args.Change.Content is IStreamContent sc)
            result.Add(sc);
          return true;
        }
       );
      return result;
    }


    public static bool HasPendingWrites(
      this ChangeSet cset,
      bool verbose = false
      )
    {
      // The tree walk runs once, but the Where query is re-run on each enumeration below.
      var pw = cset
        .ExtractStreamContents()
        .OfType<IDirectedStreamContent>()
        .Where(e => e.PendingWrite?.IsPending ?? false)
        ;
      if (pw.Any() && verbose)
      {
        Common.Log.Debug("W2466-15: change-set has pending writes:\n"
          + pw.Select( e => "- " + e?.ToString() ).ToSeparatorList("\n")
          );
      }
      return pw.Any();
    }


    /// <summary>
    /// The new set gets a fresh header, not one copied from another set. The result is null when
    /// the path doesn't resolve.
    /// </summary>
    public static ChangeSet? ExtractChangeSet( this Change start, IEnumerable<string> path)
    {
      ChangeSet? result = null;

      var cc = ExtractChange( start, path );
      if (cc != null)
        result = ChangeSetFactory.CreateChangeSet().WithElement( cc );

      return result;
    }


    /// <summary>
    ///   Enumerates the names of the changes that form a chain of containers
    ///   holding exactly one element each, starting at the specified container.
    /// </summary>
    public static IEnumerable<string> GetCommonPrefixPath(this IChangeContainer cc)
    {
      // Continues only while the current container holds exactly one element. For a{b{x, y}} it
      // yields a, then b, and stops because b has two children; an empty container also ends the
      // sequence.
      while (cc != null)
      {
        var e = cc.Elements.GetEnumerator();
        cc = null;
        if (e.MoveNext())
        {
          var c = e.Current;
          if (!e.MoveNext())
          {
            yield return c.Name;
            cc = c;
          }
        }
      }
    }


    /// <summary>
    /// Walker state for one tree level: the enumerator over that level's changes and, in Filter,
    /// the container that receives copies of accepted changes.
    /// </summary>
    private class StackEntry
    {
      public IEnumerator<Change> It;
      public IChangeContainer? Result;

      /// <summary>
      /// Meaningful only after It.MoveNext has returned true, which holds wherever it is read here.
      /// </summary>
      public string? Name => It.Current?.Name;

      public StackEntry(IEnumerable<Change> elist)
      {
        It = elist.GetEnumerator();
      }
    }
  }
}
