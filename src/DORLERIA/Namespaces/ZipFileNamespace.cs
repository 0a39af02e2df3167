/*
 * Exposes a ZIP archive as a read-only namespace. The source can be an absolute file URI string or
 * a stream, and the archive is opened lazily on first use and again after each change of Source.
 * Read filters the archive's entries by a path prefix and a depth limit, builds a tree from them
 * and converts that tree into a change set. Files become changes whose content is a
 * ZipFileContent, and each entry keeps one such object across reads. SyncRoot serializes listing
 * with content extraction, and Write always throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using DORLERIA.Interfaces;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using System.IO;
using Common;
using DORLERIA.Streams;
using Common.Stateful;
using DORLERIA.Namespaces.Implementation;
using DORLERIA.Namespaces.Strategies;

namespace DORLERIA.Namespaces
{
   public class ZipFileNamespace : StatefulObject, INamespaceIO
   {
      protected class SourceSetEvent : WaitableEventBase
      {
         public object Argument { get; }

         public SourceSetEvent(object argument)
         {
            this.Argument = argument;
         }
      }

      private object _originalsource;
      private Lazy<ZipArchive> _archive = null;
      /// <summary>
      /// One content object per entry object, so repeated reads of the same entry return the same
      /// content instance.
      /// </summary>
      private readonly Dictionary<ZipArchiveEntry, ZipFileContent> _contentmap = new Dictionary<ZipArchiveEntry, ZipFileContent>();

      object SyncRoot { get; }

      public object Source
      {
         get { return _originalsource; }
         set
         {
            // Shares SyncRoot with Read, so a Read never sees the new source paired with the old
            // archive.
            lock (SyncRoot)
            {
               _originalsource = value;
               InvalidateArchive();
            }
         }
      }

      /// <summary>
      /// The first access opens the archive. With the default Lazy mode, an exception from
      /// ValidateArchive is cached and rethrown on each later access until Source is set again.
      /// </summary>
      protected ZipArchive Archive { get => _archive.Value; }

      public ZipFileNamespace()
      {
         SyncRoot = new object();
         InvalidateArchive();
      }

      protected bool Verbose { get => ClassTrace.IsTraceEnabled(this.GetType()); }

      /// <summary>
      /// Logs a warning and then throws; the logged text falls back to a fixed code when message is
      /// null.
      /// </summary>
      private void Check(bool condition, string message)
      {
         if (condition == false)
         {
            Warning(true, message ?? "W4476-01: ZIP namespace CHECK failed.");
            throw new ApplicationException(message);
         }
      }

      #region Archive Source

      private void InvalidateArchive()
      {
         _archive = new Lazy<ZipArchive>(ValidateArchive);
      }

      private ZipArchive ValidateArchive()
      {
         ZipArchive archive;

         switch (Source)
         {
            case string s:

               // Only absolute URIs with the file scheme are opened, through LocalPath; a string
               // that is not an absolute URI fails here with ArgumentException.
               if (Uri.TryCreate(s, UriKind.Absolute, out Uri u))
               {
                  if (u.Scheme.ToLower() == "file")
                     archive = OpenZipFile(u.LocalPath);
                  else
                     throw new NotSupportedException($"E4476-08: ZIP source URI scheme {u.Scheme.Quote()} was not supported.");
               }
               else
                  throw new ArgumentException($"E4476-09: ZIP source URI was malformed.");

               break;

            case Stream s:
               // leaveOpen defaults to false, so the archive takes ownership of the caller's
               // stream.
               archive = new ZipArchive(s, ZipArchiveMode.Read);
               break;

            case null:
               throw new ArgumentException("E4475-10: archive source required.");

            default:
               throw new NotSupportedException($"E4475-11: argument source [{Source?.ToString()}] was not supported.");
         }

         return archive;
      }

      private ZipArchive OpenZipFile(string localpath)
      {
         // The archive owns the file stream it opens here.
         return new ZipArchive(File.OpenRead(localpath), ZipArchiveMode.Read, false);
      }

      #endregion

      #region Public Interface

      public ChangeSet Read(ReadOptions query = null)
      {
         ChangeSet result = ChangeSetFactory.CreateChangeSet();

         query = query ?? new ReadOptions();

         int maximum_depth = query.MaximumDepth ?? int.MaxValue;
         // A missing depth means unlimited, and values below 1 are raised to 1; for example, 0
         // becomes 1.
         maximum_depth = maximum_depth < 1 ? 1 : maximum_depth;

         string[] path = query.Path ?? Array.Empty<string>();
         string prefix = path.ToPath();

         IChangeContainer container = result;

         lock (this.SyncRoot)
         {
            // With an empty path, a synthetic "$" root is created. If a directory entry "prefix/"
            // exists, a directory named after the last segment is created, and prefix gains a
            // trailing slash. Otherwise a matching file entry is used if there is one; if there is
            // none, children go directly into the result.
            if (query.IncludeSelf)
            {
               if (path.Length == 0)
               {
                  var element = ChangeSetFactory.Any("$", Template.root);

                  container.AddElement(element);
                  container = element;
               }
               else if (Archive.GetEntry(prefix + @"/") != null)
               {
                  var element = ChangeSetFactory.Directory(path.Last());

                  container.AddElement(element);
                  container = element;

                  // append empty container component.
                  prefix = prefix + @"/";
               }
               else
               {
                  var element = Archive.GetEntry(prefix);

                  if (element != null)
                  {
                     var change = CreateChangeFromEntry(element);

                     container.AddElement(change);
                     container = change;
                  }
               }
            }

            var tree = new Common.Tree<ZipArchiveEntry>();

            // IsPrefixOf keeps only entries strictly below the prefix; the entry equal to it is
            // left out.
            foreach (ZipArchiveEntry entry in from e in Archive.Entries
                                              where IsPrefixOf(prefix, e.FullName)
                                              select e)
            {
               // The address is made relative by dropping as many leading segments as the query
               // path has. With path ["a"], an entry parsed as a, b, c.txt gives the address ["b",
               // "c.txt"], which has a depth of 2.
               string[] address = PathBuilder
                  .Parse(entry.FullName)
                  .Skip(path.Length)
                  .ToArray();
 
               if (address.Length <= maximum_depth)
                  tree.Set(address, entry);
            }

            // Children attach under the self element when one was added above, and otherwise under
            // the result itself.
            ContainerFromTree(container, tree, Array.Empty<string>());
         }

         // Depths over 1000, including the unlimited default, are printed as "infinity".
         Trace(Verbose, "M4476-11: @Read " + path.ToRootedPath().Quote() + " (" + (maximum_depth > 1000 ? "infinity" : maximum_depth.ToString()) + "):", query.ToDebugString(), result.ToDebugString());
         return result;
      }

      public ChangeSet Write(ChangeSet cset, WriteOptions options = null)
      {
         throw new NotSupportedException("E4475-12: archive writing is not supported.");
      }

      internal void ReadContent(Stream destination, ZipArchiveEntry entry)
      {
         // Locked on SyncRoot, so extraction never overlaps Read's use of the archive.
         lock (SyncRoot)
         {
            using (Stream source = entry.Open())
               source.CopyTo(destination);
         }
      }

      #endregion

      #region Implementation

      private bool IsContainer(ZipArchiveEntry entry)
      {
         // A directory entry's full name ends in "/", which makes Name empty; a null entry also
         // counts as a container.
         return string.IsNullOrEmpty(entry?.Name);
      }

      private bool IsPrefixOf(string prefix, string argument)
      {
         // An empty prefix matches any non-empty name. Prefix "a" matches "a/b" but not "ab" or
         // "a"; prefix "a/" matches "a/b" but not "a/".
         return argument.StartsWith(prefix) && prefix.Length < argument.Length
            && (prefix.Length == 0 || prefix.EndsWith("/") || argument[prefix.Length] == '/');
      }

      private ZipFileContent GetContentForEntry(ZipArchiveEntry entry)
      {
         // Directories have no content, so asking for one throws through Check.
         this.Check(this.IsContainer(entry) == false, "E4476-02: file entry required.");

         ZipFileContent content;
         // Locked on the map, not SyncRoot, so concurrent reads create at most one content object
         // per entry.
         lock (_contentmap)
         {
            if (_contentmap.TryGetValue(entry, out content) == false)
            {
               Trace(false, "M4476-03: ZIP content entry for " + entry.FullName.Quote() + ".");

               content = new ZipFileContent(this, entry);
               _contentmap.Add(entry, content);
            }
         }

         return content;
      }

      private Change CreateChangeFromEntry(ZipArchiveEntry entry)
      {
         // The change is named by entry.Name, the last segment only. Both incarnation and change
         // time come from LastWriteTime.DateTime, which drops the offset.
         ZipFileContent content = GetContentForEntry(entry);

         // QUIRK: the mismatch of date time nominalization in either of ZIP or storage code
         // which is due to ZIP object not having a proper timezone supplied.
         return ChangeSetFactory
            .File(entry.Name, content)
            .WithIncarnation(entry.LastWriteTime.DateTime)
            .WithChangeTime(entry.LastWriteTime.DateTime);
      }

      /// <summary>
      /// Depth-first walk: each child at path becomes a directory, whose own children are added
      /// recursively with its name appended to path, or a file change; each is then added to
      /// container.
      /// </summary>
      private void ContainerFromTree(IChangeContainer container, Tree<ZipArchiveEntry> tree, IEnumerable<string> path)
      {
         foreach (var r in tree.Children(path))
         {
            ZipArchiveEntry entry = r.Value;
            Change change = null;
            string name = r.Path.Last();

            // A tree node without an entry is also treated as a directory, so a folder that exists
            // only in file names still appears.
            if (IsContainer(entry))
            {
               change = ChangeSetFactory.Directory(name);
               ContainerFromTree(change, tree, path.Concat(new string[] { name }));
            }
            else
               change = CreateChangeFromEntry(entry);

            container.AddElement(change);
         }
      }

      #endregion
   }
}
