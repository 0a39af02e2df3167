/*
 * Builder and query helpers for change trees: fluent methods that add changes to any container and
 * return it, path-based lookup, wrapping a change under container names, and copies with
 * timestamps stripped. It also holds the SourceDecoder hook that the debug-string rendering reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DORLERIA.Changes;
using DORLERIA.Comparers;
using DORLERIA.Content;
using DORLERIA.Content.Attributes;
using DORLERIA.Namespaces;
using DORLERIA.Serialization;
using Common;
using static Common.StringExtensions;
using DiagnosticFunc = System.Func<
    DORLERIA.Changes.Change,
    bool
>;

namespace DORLERIA.Extensions
{
  public static partial class ChangeExtensions
  {

    /// <summary>
    /// Null unless assigned; ToDebugString skips decoding when it is null.
    /// </summary>
    public static Func<string?,string?> SourceDecoder { get; set; }


    /// <summary>
    /// A null change is ignored, so the result of a failed lookup can be passed straight in.
    /// </summary>
    public static T WithElement<T>(this T u, DORLERIA.Changes.Change? c)
      where T: IChangeContainer
    {
      if (c != null) u.AddElement(c);
      return u;
    }


    public static T WithFile<T>(
      this T u,
      string? rn,
      object? content = null
      ) where T:IChangeContainer
    {
      u.AddElement(
        ChangeSetFactory.File(
          rn: rn,
          content: content
          )
        );
      return u;
    }


    public static T WithAttribute<T>(
      this T u,
      string? rn,
      object? content = null
      ) where T:IChangeContainer
    {
      u.AddElement(
        ChangeSetFactory.Attribute(
          rn,
          content
          )
        );
      return u;
    }


    public static T WithDirectory<T>(this T u, string rn, object? content = null)
      where T: IChangeContainer
    {
      u.AddElement(
        ChangeSetFactory.Directory(
          rn
          )
        );
      return u;
    }


    /// <summary>
    /// A null sequence is ignored; otherwise changes are added in order.
    /// </summary>
    public static T WithElements<T>(
      this T u,
      IEnumerable<Change> changes
      )
      where T: IChangeContainer
    {
      if (changes != null) foreach (var c in changes) u.AddElement(c);
      return u;
    }

    /// <summary>
    /// Counts the container itself unless it is a ChangeSet, plus all descendants. For example, a
    /// set holding a{b, c} gives 0 + 1 + 1 + 1 = 3.
    /// </summary>
    public static int TotalCount(this IChangeContainer container)
    {
      return
        (container is ChangeSet ? 0 : 1)
        +
        container.Elements.Sum(e =>e.TotalCount())
        ;
    }


    /// <summary>
    /// Follows the path one name at a time with exact string equality, taking the first match at
    /// each level. It returns null as soon as a name is missing; with an empty path it returns
    /// start only if start is a Change.
    /// </summary>
    public static Change? ExtractChange(
      this IChangeContainer start,
      IEnumerable<string> path
      )
    {
      foreach (var name in path)
      {
        var newStart = start.Elements
          .Where( e => e.Name == name )
          .FirstOrDefault();
        start = newStart;
        if (start == null) break;
      }

      return start as Change;
    }


    public static Change? ExtractChange( this IChangeContainer start, string path)
    {
      return ExtractChange( start, PathBuilder.Parse(path) );
    }



    /// <summary>
    /// Wraps innermost-first, so path [a, b] gives a{b{change}}. An empty path returns change
    /// unchanged.
    /// </summary>
    public static Change PrependPath(this Change change, IEnumerable<string> path, Template kind = Template.invalid)
    {
      Change result = change;
      foreach (var name in path.Reverse())
      {
        result = ChangeSetFactory.Any(name, kind).WithElement(result);
      }
      return result;
    }

    public static Change PrependPath(this Change c, string path)
      => PrependPath(c, PathBuilderExtensions.SplitPath(path), Template.invalid);

    /// <summary>
    /// The input is copied to a list first. Each change and, recursively, its children are then
    /// yielded with times removed, deferred until enumeration.
    /// </summary>
    public static IEnumerable<Change> WithNoTimes(
      this IEnumerable<Change> changes
      )
    {
      foreach (var change in changes.ToList())
      {
        yield return
          change.WithNoTimes().WithElements(
            change.Elements.WithNoTimes()
            );
      }
    }


    /// <summary>
    /// Only directory changes are rewritten, and their descendants lose times whatever their kind.
    /// Other changes are yielded as they are, subtree included.
    /// </summary>
    public static IEnumerable<Change> WithNoDirectoryTimes(
      this IEnumerable<Change> changes
      )
    {
      foreach (var change in changes.ToList())
      {
        if (change.Kind == Template.directory)
        {
          yield return
            change.WithNoTimes().WithElements(
              change.Elements.WithNoTimes()
              );
        }
        else
        {
          yield return change;
        }
      }
    }


    /// <summary>
    /// Returns the text of the first attribute child with that exact name whose content is
    /// TextContent, or null if there is none.
    /// </summary>
    public static string? GetAttributeText(this Change c, string name)
      =>
      c
      .Elements
      .Where(e => (e.Kind == Template.attribute) && (e.Name == name))
      .Select(e => e.Content)
      .OfType<TextContent>()
      .Select(t => t.Text)
      .FirstOrDefault();
  }


  partial class ChangeExtensions
  {
    public static bool IsUserVisible(this Change? c)
      => (c != null) && c.Kind.IsUserVisible();

    public static bool IsFile(this Change? c)
      => (c != null) && (c.Kind == Template.file);

    /// <summary>
    /// Unlike the two checks above, there is no null check, so c must not be null.
    /// </summary>
    public static bool IsContainer(this Change c)
      =>
      c.Kind.IsContainer();
  }
}
