/*
 * Renders changes, change collections and change sets as fixed-width, indented text for
 * diagnostics. It also adds repository locations to a container's binding source. A change's line
 * is built from padded columns followed by optional diagnostic lines. Its children are rendered by
 * the collection overload, which wraps them in braces, raises the indent one step and calls back
 * into the change overload for each child.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using DORLERIA.Changes;
using DORLERIA.Comparers;
using DORLERIA.Content;
using DORLERIA.Content.Attributes;
using DORLERIA.Namespaces;
using DORLERIA.Serialization;
using Common;
using Common.Collections;
using static Common.StringExtensions;
using DiagnosticFunc = System.Func<
    DORLERIA.Changes.Change,
    bool
>;

namespace DORLERIA.Extensions
{

  partial class ChangeExtensions
  {
    /// <summary>
    ///   Specifies whether or not to print diagnostic details of the changes
    ///   in textual form, when a change is converted to a textual representation
    ///   by means such as [<see cref="ToDebugString(Change, int)"/>].
    /// </summary>
    public static bool ShowExtendedDiagnostic => true;


    /// <summary>
    /// The name is indented by two spaces per depth level and padded to 48 columns, then the kind
    /// to 12. Incarnation and change time follow in round-trip ("O") format, padded to 28 each;
    /// missing values leave blank columns.
    /// </summary>
    public static string ToDebugString(
      this Change c,
      int depth = 0
      )
    {
      var prefix  = new string(' ',2*depth);
      var sb      = new StringBuilder();
      sb.Append((prefix + c.Name).PadRight(48));
      sb.Append(" ");
      sb.Append($"{c.Kind,-12}".PadRight(12));
      sb.AppendFormat("{0,-28}", c.Incarnation?.ToString("O"));
      sb.Append(" ");
      sb.AppendFormat("{0,-28}", c.ChangeTime?.ToString("O"));

      if (c.R.Content != null)
      {
        // Stream content adds a D flag when dynamic, a short digest, a right-aligned size, the
        // quoted content type name and at most the first 16 characters of its source.
        if (c.R.Content is IStreamContent sc)
        {
          sb.Append(" ");
          sb.Append(sc.IsDynamic ? "D" : " ");
          sb.Append(' ');
          sb.Append(
            (sc.OriginalDigest == null ? "(null)" : DigestFormatter.To7String(sc.OriginalDigest))
            .PadRight(8)
            );
          sb.Append(' ');
          sb.Append(
            (sc.FileSize == null ? "(null)" : sc.FileSize.Value.ToString())
            .PadLeft(7)
            );
          sb.Append(' ');
          sb.Append(sc.GetType().Name.SQLIDQuote().PadRight(30));
          sb.Append(' ');
          var src = sc.Source ?? string.Empty;
          sb.Append(src.Length < 16 ? src : src.Substring(0, 16));
          // SourceDecoder is optional; when it is set and returns text, that text follows on its
          // own line.
          var decodedsrc = ChangeExtensions.SourceDecoder?.Invoke(src);
          if (decodedsrc != null)
          {
            sb.AppendLine();
            sb.AppendLine(decodedsrc);
          }
        }
        else
        {
          sb.Append(" [" + c.R.Content?.ToString() + "]");
        }
      }

      // ShowExtendedDiagnostic always returns true, so these lines are written whenever their
      // values are present.
      if (ShowExtendedDiagnostic)
      {
        if (c.BindingSource != null)
        {
          sb.AppendLine();
          sb.Append( prefix + " → " + c.BindingSource.ToSeparatorList() );
        }
        if (c.Disposition != ChangeDisposition.none)
        {
          sb.AppendLine();
          sb.Append( " • disposition [" + c.Disposition + "]" );
        }
        if (c.IsFrozen)
        {
          sb.AppendLine();
          sb.Append( " • frozen" );
        }
      }
      // Children are rendered only when Elements is a ChangeCollection with at least one entry.
      // The same depth is passed, and the collection overload indents the children.
      if (
        (c.Elements is ChangeCollection cc) 
        &&
        (0 < cc.Count)
        )
      {
        sb.AppendLine();
        sb.Append(cc.ToDebugString(depth));
      }
      return sb.ToString();
    } // function ToDebugString


    /// <summary>
    /// Braces sit at the given depth and each child one level deeper, so depth 0 gives the children
    /// a two-space indent.
    /// </summary>
    internal static string ToDebugString(this ChangeCollection cc,  int depth)
    {
      var prefix  = new string(' ',2*depth);
      var sb      = new StringBuilder();
      sb.AppendLine(prefix + "{");
      depth += 1;

      foreach (var cx in cc)
      {
        sb.AppendLine(ToDebugString(cx, depth));
      }
      sb.Append(prefix + "}");
      return sb.ToString();
    }

    /// <summary>
    /// The first line lists the ID and, when present, the snapshot flag, time and repository.
    /// Binding sources and the aggregate flag follow, then the elements at depth 0.
    /// </summary>
    public static string ToDebugString(this ChangeSet cs)
    {
      var sb = new StringBuilder();
      sb.Append("changeset(" + cs.ID);
      if (cs.IsSnapshot) sb.Append(", snapshot");
      if (cs.ChangeTime.HasValue) sb.Append(", " + cs.ChangeTime.Value.ToString("O"));
      if (cs.Repository != null) sb.Append(", repository(" + cs.Repository?.ToString() + ")");
      sb.AppendLine(")");
      if (cs.BindingSource != null)
        foreach (var loc in cs.BindingSource)
        {
          sb.AppendLine(" → " + loc);
        }
      if (cs.AllowAggregate)
      {
        sb.AppendLine(" • allow aggregate");
      }

      if (cs.Elements is ChangeCollection cc)
        sb.Append( cc.ToDebugString(0) );
      return sb.ToString();
    }
  }


  partial class ChangeExtensions
  {
    /// <summary>
    /// An existing OrderedSet is added to in place. Otherwise a new set is built from BindingSource
    /// and assigned only if location was new, so a duplicate leaves BindingSource untouched.
    /// </summary>
    public static IChangeContainer WithRepository(this IChangeContainer container, string location)
    {
      var os = container.BindingSource as OrderedSet<string>;
      os ??= new OrderedSet<string>(container.BindingSource);
      if (os.Add(location))
        container.BindingSource = os;
      return container;
    }

    /// <summary>
    /// Adds each location in order through WithRepository, skipping duplicates.
    /// </summary>
    public static IChangeContainer WithRepositories( this IChangeContainer container, IEnumerable<string> locations)
    {
      foreach(var location in locations)
        container = container.WithRepository(location);
      return container;
    }
  }
}
