/*
 * Copies every file of a namespace into a new ZIP archive written to destination, and counts the
 * files and bytes copied. It reads the whole namespace once, then walks the change set and creates
 * one entry per file, named by its path.
 */
using DORLERIA.Changes;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using DORLERIA.Extensions;
using DORLERIA.Streams;
using Common;

namespace DORLERIA.Namespaces
{
   public class ZipBuilderResult
   {
      public int NumberOfFiles;
      public long NumberOfBytes;
      public TimeSpan Duration;
   }

   public class ZipFileBuilder
   {
      static bool Verbose { get => false; }

      private static void Trace(bool condition, LogSeverity severity, string message, params object[] data)
      {
         if (condition)
            Common.Log.Create(severity)
               .WithHeader("[{0,-30}] {1}", nameof(ZipFileBuilder), message)
               .WithData(data)
               .Submit();
      }

      public static ZipBuilderResult WriteToZip(INamespaceIO ns, System.IO.Stream destination)
      {
         ZipBuilderResult result = new ZipBuilderResult();

         ChangeSet cset = ns.Read();

         // Disposing the archive writes the central directory; because leaveOpen is not passed, it
         // also closes destination.
         using (var archive = new ZipArchive(destination, ZipArchiveMode.Create))
         {
            
            cset.Filter((ChangeSetFilterArgs c) =>
            {
               // Only files get entries, so directories appear only as parts of file names, and an
               // empty directory leaves no trace in the archive.
               if (c.Change.IsFile())
               {
                  string entryname = c.Path.ToPath();

                  Trace(Verbose, LogSeverity.debug, "M4833-17: ZIP builder including " + entryname.Quote() + " ...");

                  var fileitem = archive.CreateEntry(entryname);

                  using (var filesrc = c.Change.OpenFile())
                  {
                     using (var filedst = fileitem.Open())
                     {
                        filesrc.CopyTo(filedst);

                        result.NumberOfFiles++;
                        // Bytes are counted from the source stream's Length after copying, not
                        // from the compressed size.
                        result.NumberOfBytes += filesrc.Length;
                     }
                  }
               }
               
               // Returning true lets the walk continue through every change.
               return true;

            }, false);
            
         }

         return result;
      }
   }
}
