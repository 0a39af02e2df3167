/*
 * Moves dynamic stream content into the local stream store and decodes stream locators from
 * content sources. PersistChangeSetToLocalCache clones a change-set and collects each change whose
 * content is dynamic. It then writes each one through WriteDynamicContent and attaches the
 * resulting content to the change. GetStreamLocator rebuilds a locator from a source string that
 * starts with "~".
 */
#region using
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.Repositories;
using DORLERIA.Streams;
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
#endregion

namespace DORLERIA.FileSystems
{
  /// <summary>
  /// File system extensions.
  /// </summary>
  internal static class DORLERIA4260UtilityExtensions
  {
    /// <summary>
    /// Pairs a change with its dynamic content, because the filter callback returns bool and cannot
    /// await the writes; the content is swapped after the filter pass.
    /// </summary>
    private class ContentTransfer
    {
      public ContentTransfer(Change change, IDynamicStreamContent ds)
      {
        Change = change;
        DS = ds;
      }

      public Change Change { get; }
      public IDynamicStreamContent DS { get; }
    }

    /// <summary>
    /// Gets the stream locator associated with content.
    /// </summary>
    public static IStreamLocator GetStreamLocator(this IStreamContent content)
    {
      // Stays null when the source is null or has no leading "~"; otherwise the rest of the string
      // is Base32-decoded and deserialized.
      IStreamLocator locator = null;
      var src = content.Source;

      if (null != src && src.StartsWith("~"))
      {
        byte[] data = Base32Encoding.GetBytes(src.Substring(1));
        locator = new LocatorSerializer().Deserialize(data);
      }

      return locator;
    }

    public static async Task<ChangeSet> PersistChangeSetToLocalCache(this ChangeSet cset)
    {
      var changes = new List<ContentTransfer>();

      cset = cset.Clone();

      // The predicate always returns true, so the filter only visits the changes and keeps all of
      // them.
      cset.Filter(f => {
        if (f.Change.Content is IStreamContent sc && sc.IsDynamic)
        {
          if (sc is IDynamicStreamContent ds)
          {
            changes.Add(new ContentTransfer(f.Change, ds));
          }
        }
        return true;
      }, false);

      // Writes run one after another, each awaited before the next starts.
      foreach (var transfer in changes)
      {
        var newcontent = await WriteDynamicContent(transfer.DS);
        transfer.Change.WithContent(newcontent);
      }
        
      return cset;
    }

    /// <summary>
    /// Async persistence of the content to local stream file.
    /// </summary>
    public static async Task<IStreamContent> WriteDynamicContent(this IDynamicStreamContent argument,
      IDynamicContentSource fs = null)
    {
      // A private pin token keeps the content pinned during the copy and is released in finally,
      // even when the copy or write fails.
      var pinner = new object();

      try
      {
        argument.Pin(pinner);

        using (var rs = argument.GetContent())
        {
          using (var to = new DORLERIAStream())
          {
            await rs.CopyToAsync(to);
            // The new content refers to the locator returned by the repository writer, not to the
            // temporary stream; fs may be null.
            var lsl = await RepositoryManager.Instance.GetWriter().WriteAsync(to.Locator);
            return new DORLERIA4260Content(fs, lsl);
          }
        }
      }
      finally
      {
        argument.UnPin(pinner);
      }
    }
  }
}
