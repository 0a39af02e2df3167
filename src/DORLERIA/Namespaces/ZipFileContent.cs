/*
 * Content for one ZIP entry that is extracted lazily. The first AcquireStream copies the entry
 * into a cache stream through the parent namespace, and CloseStream disposes that stream and
 * re-arms the Lazy, so the next acquire extracts the entry again.
 */
using DORLERIA.Content;
using DORLERIA.Streams.Caching;
using System;
using System.IO;
using System.IO.Compression;

namespace DORLERIA.Namespaces
{
   public class ZipFileContent : DynamicStreamContent
   {
      Lazy<Stream> _content;

      protected ZipFileNamespace Parent { get; }
      protected ZipArchiveEntry Entry { get; }

      public ZipFileContent(ZipFileNamespace parent, ZipArchiveEntry entry)
      {
         Parent = parent ?? throw new ArgumentNullException(nameof(parent));
         Entry = entry ?? throw new ArgumentNullException(nameof(entry));
         InvalidateContent();
      }

      void InvalidateContent()
      {
         // The default Lazy mode runs ValidateContent at most once per arming, even under
         // concurrent access.
         _content = new Lazy<Stream>(ValidateContent);
      }

      private Stream ValidateContent()
      {
         Stream stream = CacheStreamManager.Instance.Allocate();
         // The parent performs the copy under its own lock, so the extraction does not overlap
         // other archive reads.
         Parent.ReadContent(stream, Entry);
         return stream;
      }

      protected override Stream AcquireStream()
      {
         return _content.Value;
      }

      protected override void CloseStream()
      {
         // If the stream was never acquired, there is nothing to dispose, and the existing Lazy is
         // kept.
         if (_content.IsValueCreated)
         {
            _content.Value.Dispose();
            InvalidateContent();
         }
      }
   }
}
