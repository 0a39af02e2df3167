/*
 * Reads a range of one repository segment's content into a buffer, downloading the backing stream
 * first when the local stream cache lacks it. Begin checks the cache by stream key. On a miss it
 * asks CIO for download locations and tries remote repositories one by one through
 * RepositoryDownloadStreamTask, collecting errors until one succeeds or the list runs out.
 * ReadBegin then opens the cached stream, layers protection and decompression over it, skips to
 * the content offset, and issues asynchronous reads until Length bytes arrive. The layered streams
 * are disposed once the read is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Extensions;

using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Segments;
using DORLERIA.Streams.Transformation;
using DORLERIA.Streams.Data;
using DORLERIA.Repositories;
using DORLERIA.Streams.Caching;

using Common;

using Security.Streams;

namespace DORLERIA.Streams.IO.Read
{
    internal class RepositoryReadStreamTask : RepositoryReadBufferBaseTask
    {
        protected CompressionMethod Compression
        {
            get { return Segment.Compression; }
        }

        protected Stream CompressStream { get; private set; }
        protected Stream ProtectStream { get; private set; }

        /// <summary>
        /// Gets the download locations.
        /// </summary>
        /// <value>
        /// The <see cref="RepositoryLocatorList"/> of download locations.
        /// </value>
        protected RepositoryLocatorList DownloadLocations { get; private set; }

        protected RepositorySegment Segment { get; private set; }

        /// <summary>
        /// The stream from which to read data.
        /// </summary>
        protected Stream Source { get; private set; }

        protected byte[] StreamKey
        {
            get { return Segment.StreamKey; }
        }

        public RepositoryReadStreamTask(
                RepositorySegment rseg,
                long contentoffset,
                byte[] buffer,
                int offset,
                int count)
            : base(rseg.ContentOffset + contentoffset, buffer, offset, count)
        {
            Segment = rseg ?? throw new ArgumentNullException("rseg");

            // The stream key is needed both for the cache lookup and for the download.
            Check(rseg.StreamKey != null, "E4304-03: stream-key required.");
        }

        protected override bool Verbose
        {
            get
            {
                // Verbose output is also switched on by the repository download trace flag.
                return base.Verbose || ClassTrace.IsTraceEnabled(
                        typeof(DORLERIARepositoryDownloadTraceFlag));
            }
        }

        public override string ToDebugString(int depth)
        {
            // Values are printed in hex; the upper content bound is ContentOffset plus the
            // segment's content length.
            return "RepositoryReadStream(" + ID.ToString() +
                ", " + StreamKey.To20String() + ", [" +
                    Segment.StreamOffset.ToString("X6") + ".." + Segment.StreamLength.ToString("X6") + "], <" +
                    ContentOffset.ToString("X5") + ".." + (ContentOffset + Segment.ContentLength).ToString("X5") + ">, " +
                    Length.ToString("X6") + ")";
        }

        public override void Begin()
        {
            try
            {
                // A miss starts the download path, and reading begins only after a download
                // succeeds.
                if (!Manager.LocalStreamCache.Head(StreamKey))
                {
                    DownloadRequestTrigger();
                }
                else
                {
                    ReadBegin();
                }
            }
            catch (Exception error)
            {
                // Synchronous failures end the task here, including the exception thrown when no
                // download location is found.
                SetComplete(error);
            }
        }

        /// <summary>
        /// Downloads the request trigger.
        /// </summary>
        private void DownloadRequestTrigger()
        {
            // The download request raised through CIO returns the candidate repositories for this
            // stream key.
            DownloadRequestEventArgs args = CIO.TriggerDownloadRequest(StreamKey);

            DownloadLocations = args.Repositories;

            if (!DownloadTryNext())
            {
                throw new RepositoryRequiredException(
                    "E4305-02: no download locations found.");
            }
        }

        private bool DownloadTryNext()
        {
            Check(CIO != null);

            // Locations are tried one at a time; each failure moves on to the next until the list
            // runs out. The local repository "." is passed over: Begin has read the local cache.
            IRepositoryLocator repo = DownloadLocations.GetNext();
            while (repo.IsLocalRepository())
            {
                repo = DownloadLocations.GetNext();
            }
            // A null locator means the list is exhausted; returning false lets the caller report
            // the failure.
            if (repo != null)
            {
                RepositoryDownloadStreamTask rdst =
                    new RepositoryDownloadStreamTask(repo, Segment.StreamKey);
                CIO.RegisterTask(rdst);
                // DownloadCompleted runs on either outcome and decides between trying the next
                // location and starting the read.
                rdst.Start().ContinueWith(DownloadCompleted);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Holds the errors from every failed location, so the final failure can carry them all.
        /// </summary>
        private List<Exception> _downloaderrors;

        /// <summary>
        /// Exception handler for a repository download task.
        /// </summary>
        /// <param name="task">The completed download task.</param>
        private void DownloadCompleted(Task<RepositoryReadResult> task)
        {
            Exception error = task.Exception;

            if (error != null)
            {
                // The list is allocated on the first failure only.
                _downloaderrors = _downloaderrors ?? new List<Exception>();
                _downloaderrors.Add(error);

                if (!DownloadTryNext())
                {
                    // CombineToOne merges the collected errors into the inner exception. For
                    // example, two failed locations give one RepositoryRequiredException built
                    // from both errors.
                    error = new RepositoryRequiredException("E4305-02: download failed.",
                        _downloaderrors.CombineToOne());
                    SetComplete(error);
                }
            }
            else
            {
                // ReadBegin reads the stream by key from the same local cache that Begin checked.
                ReadBegin();
            }
        }

        /// <summary>
        /// Called from Begin to prepare the source for reading.
        /// </summary>
        private void ReadBegin()
        {
            try
            {
                // Source must still be unset, so the read path is entered only once per task.
                Check(Source == null);

                IStreamRepository lsc = Manager.LocalStreamCache;
                // The layers stack in this order: the raw cached stream, then protection limited
                // to the segment's stream range, then decompression. Each read pulls through all
                // of them.
                Stream cascade = Source = lsc.Get(Segment.StreamKey);

                if (Segment.Protection != null)
                {
                    StreamRange range = new StreamRange()
                    {
                        Offset = Segment.StreamOffset,
                        Length = Segment.StreamLength
                    };

                   cascade = ProtectStream = ProtectorFactory.Open(cascade, Segment.Protection, range);
                }

                if (Compression != CompressionMethod.None)
                {
                    cascade = CompressStream = CreateDecompressStream(cascade);
                }

                if (0 < ContentOffset)
                {
                    // The skip copies ContentOffset decoded bytes into a discarding stream instead
                    // of seeking, so it also works over a GZip layer.
                    cascade.CopySection(new NullWriteStream(), ContentOffset);
                }

                ReadStart(cascade);
            }
            catch (Exception error)
            {
                Warning(ShowWarnings,
                    "M4291-07: repository reading error [" +
                    error.GetType().Name + "]:", error);
                SetComplete(error);
            }
        }

        private void ReadStart(Stream cascade)
        {
            // This is only called while bytes remain, so the requested count is positive.
            Check(Result.Bytes < Length);

            // Each read resumes where the last one stopped. For example, with Length 1000 and 600
            // already read, it asks for 400 bytes at BufferOffset + 600. The cascade is passed as
            // state for EndRead.
            cascade.BeginRead(Buffer, BufferOffset + Result.Bytes,
                    Length - Result.Bytes, ar => ReadCompleted(ar),
                    cascade);
        }

        private void ReadCompleted(IAsyncResult ar)
        {
            Stream cascade;
            Exception error = null;
            bool completed = false;

            try
            {
                cascade = (Stream)ar.AsyncState;
                int result = cascade.EndRead(ar);
                // A zero-byte read means the stream ended before Length bytes arrived; the check
                // turns that into an error instead of reissuing reads forever.
                Check(0 < result, "E4315-06: expected non-zero number of bytes.");
                Check(Result.Bytes + result <= Length);
                Result.Bytes += result;

                if (Result.Bytes < Length)
                {
                    ReadStart(cascade);
                    // Here "completed" means another read was issued, so SetComplete must not run
                    // yet.
                    completed = true;
                }
                else
                {
                    // The layers are disposed outermost first, and only after all Length bytes are
                    // in; a failed read skips this step.
                    if (CompressStream != null)
                    {
                        CompressStream.Dispose();
                    }

                    if (ProtectStream != null)
                    {
                        ProtectStream.Dispose();
                    }

                    Source.Dispose();
                }
            }
            catch (Exception error_)
            {
                error = error_;
            }

            if (!completed)
            {
                SetComplete(error);
            }
        }

        private Stream CreateDecompressStream(Stream cascade)
        {
            Stream result;
            if (Compression == CompressionMethod.GZIP)
            {
                // Passing leaveOpen as true keeps the lower stream open when the GZip layer is
                // disposed; ReadCompleted disposes those streams itself.
                result = new GZipStream(cascade, CompressionMode.Decompress, true);
            }
            else
            {
                throw new NotSupportedException("E4259-18: compression method " +
                    Compression.ToString() + " was not supported.");
            }
            return result;
        }
    }
}
