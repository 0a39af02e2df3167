/*
 * Applies a change set to the local tree below a namespace in four ordered phases. BeforeWrite
 * reports the initial size of each stream content to the transfer context. WriteRecurse walks the
 * elements, creating directories and deleting entries at once but only queueing files.
 * ProcessQueue then copies the content of each queued file. AfterWrite comes last and sets
 * directory write times, because creating files inside a directory changes its write time. Every
 * target path comes from the namespace's GetLocalPath and therefore stays within its base.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;

using Common;

namespace DORLERIA.Local
{
    internal class LocalFileSystemWriteContext : IDisposable
    {
        private readonly LocalFileSystemNamespace _parent;
        private readonly ITransferContext _tc;
        private readonly ChangeSet _cset;

        /// <summary>
        /// File changes wait here until the whole walk is done, so their directories already exist
        /// before any copy starts.
        /// </summary>
        private readonly Queue<TransferItem> _transferqueue;
        /// <summary>
        /// Directory write times collected during the walk and applied only in AfterWrite.
        /// </summary>
        private readonly Queue<DirectoryTime> _dtqueue;

        public const int TransferBufferSize = 1024 * 256;
        /// <summary>
        /// With a limit of 1, Parallel.For in ProcessQueue runs the copies one at a time.
        /// </summary>
        public const int MaximumParallelism = 1;

        private class TransferItem
        {
            public readonly string LocalPath;
            public readonly Change Change;

            public TransferItem(Change c, string path)
            {
                this.Change = c;
                this.LocalPath = path;
            }
        }

        private class DirectoryTime
        {
            public readonly string LocalPath;
            public readonly DateTime Time;

            public DirectoryTime(string localPath, DateTime time)
            {
                LocalPath = localPath;
                Time = time;
            }
        }

        public LocalFileSystemWriteContext(LocalFileSystemNamespace parent, ChangeSet cset, ITransferContext tc)
        {
            _parent = parent;
            _cset = cset;
            _tc = tc;
            _transferqueue = new Queue<TransferItem>();
            _dtqueue = new Queue<DirectoryTime>();
        }

        public override string ToString()
        {
            return "LFSWC";
        }

        [ System.Diagnostics.Conditional("VERBOSE") ]
        private void Trace(string format, params object[] args)
        {
            Log.Network("[" + this + "] " + format, args);
        }

        private void Warning(string message)
        {
            Log.Warning("{0}", message);
        }

        public void Dispose()
        {
        }

        /////////////////////////////////////////////////////////////////////

        public void Execute()
        {
            BeforeWrite();
            WriteRecurse(_cset, new string[0]);
            ProcessQueue();
            AfterWrite();
        }

        protected virtual void BeforeWrite()
        {
            if (_tc != null)
            {
                // Each content is reported with status initial and its FileSize, or 0 when the
                // size is unknown, before any file is copied.
                foreach (IStreamContent sc in _cset.ExtractStreamContents())
                {
                    _tc.ReportWork(CreateWork(TransferStatus.initial, sc));
                }
            }
        }

        /////////////////////////////////////////////////////////////////////

        protected virtual void CopyContent(IStreamContent sc, Stream content, string localpath)
        {
            // One TransferWork is reused for the whole file. Each progress report carries the size
            // of the latest chunk in CompleteBytes, not a running total, and the final completed
            // report carries 0.
            TransferWork tw = new TransferWork();
            tw.Context = sc;
            tw.Status = TransferStatus.progress;

            // File.Create truncates an existing file, so the target ends up holding only the
            // copied bytes.
            using (Stream writer = File.Create(localpath))
            {
                // The loop is driven by the stream's reported Length, so the stream must support
                // Length, as seekable streams do. A zero-length source gets a zero-size buffer,
                // skips the loop and produces an empty file followed by the completed report.
                long contentlength = content.Length;
                byte[] buffer = AllocateTransferBuffer(contentlength);
                while (contentlength > 0)
                {
                    // A read that returns 0 before the byte count is reached ends the copy with
                    // an error.
                    int count = content.Read(buffer, 0, buffer.Length);
                    if (count > 0)
                    {
                        writer.Write(buffer, 0, count);

                        tw.CompleteBytes = count;
                        contentlength -= count;
                        _tc?.ReportWork(tw);
                    }
                    else
                    {
                        throw new EndOfStreamException("content stream ended before its reported length was reached.");
                    }
                }
            }

            tw.Status = TransferStatus.completed;
            tw.CompleteBytes = 0;
            _tc?.ReportWork(tw);
        }

        /// <summary>
        /// The buffer matches the content when the content is smaller than 256 KiB and is 256 KiB
        /// otherwise. For example, a 1000-byte file gets a 1000-byte buffer, and a 1 MiB file needs
        /// at least four reads.
        /// </summary>
        byte[] AllocateTransferBuffer(long contentlength)
        {
            return new byte[contentlength < TransferBufferSize ? (int)contentlength : TransferBufferSize];
        }

        protected virtual void AfterWrite()
        {
            // A failure is logged for one directory and does not stop the rest. Directories are
            // queued after their subtrees are walked, so a child's time is set before its
            // parent's.
            while (_dtqueue.Any())
            {
                DirectoryTime dt = _dtqueue.Dequeue();

                try
                {
                    Directory.SetLastWriteTimeUtc(dt.LocalPath, dt.Time);
                }
                catch (Exception e) when (true)
                {
                    Log.Warning("W2281-01: LFS failed to set last-write time on {0}:\n{1}", dt.LocalPath.Quote(), e.ToSummaryString());
                }
            }
        }

        /////////////////////////////////////////////////////////////////////

        private TransferWork CreateWork(TransferStatus status, IStreamContent content)
        {
            TransferWork tw = new TransferWork() { Status = status, Context = content };

            long? total = content.FileSize;
            tw.TotalBytes = total ?? 0;
            return tw;
        }

        /////////////////////////////////////////////////////////////////////

        private void WriteRecurse(IChangeContainer cset, IEnumerable<string> path)
        {
            // Dispatches on the kind of each element: any acts as a directory that may already
            // exist, and attributes only produce a warning. An unknown kind throws and ends the
            // write, with the earlier changes already applied.
            foreach (Change c in cset.Elements)
            {
                switch (c.Kind)
                {
                    case Template.file:
                        WriteFile(path, c);
                        break;

                    case Template.directory:
                        WriteDirectory(path, c);
                        break;

                    case Template.delete:
                        Delete(path, c);
                        break;

                    case Template.attribute:
                        Warning("W2744-02: native file-system driver has ignored attribute-element " + c.Name.Quote() + ".");
                        break;

                    case Template.any:
                        WriteDirectory(path, c, mayexist: true);
                        break;

                    default:
                        throw new NotSupportedException("E2122-18: change kind " + c.Kind + " is not supported.");
                }
            }
        }

        /// <summary>
        /// Without mayexist, the directory is created if it is missing and its creation time is set
        /// from Incarnation. With mayexist, an existing entry, whether directory or file, is left
        /// as it is with its creation time untouched. Children are written beneath it in both
        /// cases, and the change time is queued afterwards so it is applied last.
        /// </summary>
        private void WriteDirectory(IEnumerable<string> path, Change c, bool mayexist = false)
        {
            path = path.Concat(new[] { c.Name });
            string localpath = _parent.GetLocalPath(path);

            if (!mayexist || ( !Directory.Exists(localpath) && !File.Exists(localpath) ))
            {
                if (!Directory.Exists(localpath))
                {
                    Directory.CreateDirectory(localpath);
                }

                if (c.R.Incarnation.HasValue)
                {
                    Directory.SetCreationTimeUtc(localpath, c.R.Incarnation.Value);
                }
            }

            WriteRecurse(c, path);
            if (c.R.ChangeTime.HasValue)
            {
                _dtqueue.Enqueue(new DirectoryTime(localpath, c.R.ChangeTime.Value));
            }
        }

        /// <summary>
        /// Only queues the copy; the file is written in ProcessQueue after the whole walk.
        /// </summary>
        private void WriteFile(IEnumerable<string> path, Change c)
        {
            string localpath = _parent.GetLocalPath(path.Concat(new[] { c.Name }));
            _transferqueue.Enqueue(new TransferItem(c, localpath));
        }

        /// <summary>
        /// A directory is removed with all of its contents, and a missing target is not an error. A
        /// failure is logged and rethrown, which ends the write.
        /// </summary>
        private void Delete(IEnumerable<string> path, Change c)
        {
            string localpath = _parent.GetLocalPath(path.Concat(new[] { c.Name }));

            try
            {
                if (Directory.Exists(localpath))
                {
                    Directory.Delete(localpath, true);
                }
                else if (File.Exists(localpath))
                {
                    File.Delete(localpath);
                }
            }
            catch (Exception e) when (true)
            {
                Log.Warning("E2978-05: delete operation failed:\n{0}", e.ToSummaryString());
                throw e;
            }
        }

        /// <summary>
        /// Only IStreamContent can be written. The stream is obtained through the namespace's
        /// GetContent, so ContentResolution handlers may supply it, and the change set's repository
        /// is passed along.
        /// </summary>
        private Stream GetContent(Change c, out IStreamContent content)
        {
            if (c.Content is IStreamContent)
            {
                content = (IStreamContent)c.Content;
                return _parent.GetContent(content, _cset.Repository);
            }

            throw new NotSupportedException("E2123-05: cannot make a stream out of a [" + c.Content + "].");
        }

        /////////////////////////////////////////////////////////////////////

        private void ProcessQueue()
        {
            // Copying the queue to an array gives the loop a fixed list to index. Parallel.For
            // blocks until every item is done and rethrows failures wrapped in an
            // AggregateException.
            TransferItem[] items = _transferqueue.ToArray();
            ParallelOptions options = new ParallelOptions()
            {
                MaxDegreeOfParallelism = MaximumParallelism
            };

            Parallel.For(0, items.Length, options, index => 
            {
                WriteFileWork(items[index]);
            });
            _transferqueue.Clear();
        }

        private void WriteFileWork(TransferItem item)
        {
            Change c = item.Change;
            IStreamContent sc;

            string localpath = item.LocalPath;
            // The times are set only after CopyContent has closed the new file, because further
            // writes to it would change its last-write time.
            using(DisposalContext dc = new DisposalContext(true))
            {
                using(Stream content = GetContent(c, out sc))
                {
                    CopyContent(sc, content, localpath);
                }
            }

            if (c.R.Incarnation.HasValue)
            {
                Directory.SetCreationTimeUtc(localpath, c.R.Incarnation.Value);
            }

            if (c.ChangeTime.HasValue)
            {
                File.SetLastWriteTimeUtc(localpath, c.ChangeTime.Value);
            }
        }
    }
}
