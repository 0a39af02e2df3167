/*
 * Writes one section of a source stream into the local stream repository as a single segment.
 * WorkAsync first digests the whole source to get a content key. It then builds a write cascade
 * over a temporary file: a source digest, optional GZip compression, optional protection keyed by
 * that content key, and a digest of the bytes that reach the file. After the source is copied
 * through the cascade, CascadeUnwind disposes the layers and fills a SegmentData from the digests
 * and lengths. The file is then installed into the local repository, whose key must match the
 * destination digest, and Complete reports the outcome and deletes the temporary file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

using DORLERIA.Repositories;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Transformation;
using DORLERIA.Streams.Caching;

using Common;

using Security.Streams;

using DORLERIA.Extensions;
using System.Security.AccessControl;

namespace DORLERIA.Streams.IO.Write
{
    internal class RepositoryWriteStreamTask : RepositoryWriteSectionTask
    {
        protected CompressionMethod Compression { get; private set; }

        private Stream CompressStream { get; set; }

        protected Stream Destination
        {
            // Lazy, so the file is opened on first use during the work rather than in the
            // constructor.
            get { return _destination.Value; }
        }

        protected SHA256DigestWriteStream DestinationDigestStream { get; private set; }
        protected SegmentFormat Format { get; private set; }

        protected bool IsDigestComputationRequired
        {
            // This is always true, so ComputeDigest runs for every write.
            get { return true; }
        }

        protected RepositoryWriter Parent { get; private set; }
        protected SHA256DigestWriteStream PrecomputedDigestStream { get; private set; }
        protected byte[] PrecomputedDigest { get; private set; }

        /// <summary>
        /// The protection parameters used when writing this task.
        /// </summary>
        protected ProtectionParameters Protection { get; private set; }

        protected Stream ProtectStream { get; private set; }
        protected Stream Source { get; private set; }

        private SHA256DigestWriteStream SourceDigestStream { get; set; }

        protected string TemporaryFileName
        {
            get { return _temporaryfilename.Value; }
        }

        /// <summary>
        /// The <see cref="ILocalStreamRepository"/> used as a scratch pad for this
        /// operation.
        /// </summary>
        protected ILocalStreamRepository LSR
        {
            // The local repository is looked up by the name "." on each access.
            get { return Manager.GetStreamRepository(".") as ILocalStreamRepository; }
        }

        public RepositoryWriteStreamTask(
            RepositoryWriter parent,
            Stream source,
            StreamSection section,
            SegmentFormat format,
            ProtectionParameters protection,
            CompressionMethod compression)
            : base(section, 0)
        {
            Parent = parent;

            Source = source;
            Compression = compression;
            // A null argument becomes default parameters, so Protection is not null after
            // construction.
            Protection = protection ?? new ProtectionParameters();
            Format = format;

            _destination = new Lazy<Stream>(ValidateDestination);

            // This needs to be allocated lazily so it runs in this.Start();
            _temporaryfilename = new Lazy<string>(ValidateTemporaryFileName);
        }

        public override string ToDebugString(int depth = 0)
        {
            return base.ToDebugString(depth) +
                "\n" +
                new
                {
                    Section,
                    Source = Source.ToString(),
                    Des = ContentOffset,
                    Format,
                    Compression,
                    Protection
                }
                .ToDebugString();
        }

        private Lazy<string> _temporaryfilename;

        private string ValidateTemporaryFileName()
        {
            return LSR.GetTemporaryFile();
        }

        private Lazy<Stream> _destination;

        private Stream ValidateDestination()
        {
            // FileMode.Truncate opens an existing file and empties it, and it throws if the
            // temporary file does not exist.
            return File.Open(TemporaryFileName,
                FileMode.Truncate, FileAccess.ReadWrite);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            CompressStream?.Dispose();
            ProtectStream?.Dispose();
            SourceDigestStream?.Dispose();
            DestinationDigestStream?.Dispose();
            Destination.Dispose();
        }

        public override void Begin()
        {
            // WorkAsync's exceptions flow into the continuation, so Complete sees any failure
            // through task.Exception.
            Task.Factory.StartNew(async() => await WorkAsync()
                .ContinueWith(Complete));
        }

        private async Task WorkAsync()
        {
            byte[] contentkey = null;

            if (IsDigestComputationRequired)
            {
                // The content key is the SHA-256 of the whole source, so the source is read once
                // here and again for the write pass.
                contentkey = await ComputeDigest();
            }

            Stream cascade = CascadeCreate(contentkey);

            Source.Position = 0;
            await Source.CopyToAsync(cascade);

            // Unwinding must come before the flush and install, because disposing the GZip layer
            // writes its remaining compressed bytes down the cascade.
            SegmentData sdata = CascadeUnwind();
            Result.AddSegment(sdata);

            await Destination.FlushAsync();

            Destination.Position = 0;
            // The temporary file is installed from position zero, and the key the repository
            // returns must equal the stream key computed while writing.
            CacheInstallResult result = await LSR.InstallStreamAsync(Destination);

            Check(0 == ByteArrayComparer.CompareS(sdata.StreamKey, result.StreamKey),
                "E4539-13: repository write digest mismatch.");
        }


        private void Complete(Task task)
        {
            // SetComplete runs before the cleanup, so the temporary file may still exist when
            // completion is signalled.
            SetComplete(task.Exception);
            Cleanup();
        }

        private void Cleanup()
        {
            // Only resources that were actually created are touched, so a failure before the file
            // was opened does not create it now.
            if (_destination.IsValueCreated)
            {
                _destination.Value.Dispose();
            }

            if (_temporaryfilename.IsValueCreated)
            {
                try
                {
                    File.Delete(_temporaryfilename.Value);
                }
                catch (Exception error)
                {
                    // A failed delete is only reported as a warning; it does not change the task's
                    // result.
                    Warning(true, "W4539-12: failed to delete temporary file: " + error.Message, error);
                }
            }
        }

        private async Task<byte[]> ComputeDigest()
        {
            using (SHA256DigestWriteStream ds = new SHA256DigestWriteStream())
            {
                Source.Position = 0;
                await Source.CopyToAsync(ds);
                return ds.GetDigest();
            }
        }

        private Stream CascadeCreate(byte[] contentkey)
        {
            Stream cascade = Destination;

            // Writes pass through the layers in the reverse order of creation: source digest,
            // compression, protection, destination digest, then the file.
            cascade = DestinationDigestStream = new SHA256DigestWriteStream(cascade);

            if (Protection.Method != ProtectionMethod.None)
            {
                ProtectionParameters parameters = CreateProtection(contentkey);
                cascade = ProtectStream = ProtectorFactory.Open(cascade, parameters, null);
            }

            if (Compression != CompressionMethod.None)
            {
                cascade = CompressStream = CreateCompressStream(Compression, cascade);
            }

            // The outermost layer sees the plain, uncompressed and unprotected content.
            cascade = SourceDigestStream = new SHA256DigestWriteStream(cascade);

            return cascade;
        }

        private SegmentData CascadeUnwind()
        {
            // The file offset and length come from the section, not from the bytes written.
            SegmentData sdata = new SegmentData()
            {
                FileOffset = Section.Offset,
                FileLength = Section.Length,
                Compression = Compression,
                Protection = (Protection == null) ? ProtectionMethod.None : Protection.Method,
                Format = Format,
            };

            CompressStream?.Dispose();
            CompressStream = null;

            if (ProtectStream != null)
            {
                ProtectStream.Dispose();
                ProtectStream = null;
            }

            long source_length;

            if (SourceDigestStream != null)
            {
                // The content key is the digest of the plain source bytes, interned through the
                // stream key manager.
                sdata.ContentKey = StreamKeyManager.Intern(SourceDigestStream?.GetDigest());
                source_length = SourceDigestStream.GetComputedLength();
                SourceDigestStream.Dispose();
                SourceDigestStream = null;
            }
            else
            {
                source_length = Source.Length;
            }

            // An empty source fails here, because the computed content length must be positive.
            Check(0 < source_length);

            if (DestinationDigestStream != null)
            {
                // The stream key is the digest of the bytes that reached the file, after
                // compression and protection.
                sdata.StreamKey = DestinationDigestStream.GetDigest();
                long result_length = DestinationDigestStream.Length;
                DestinationDigestStream.Dispose();
                DestinationDigestStream = null;
            }
            else
            {
                long result_lenth = Destination.Length;
            }

            Check(sdata.StreamKey != null);

            // The stream length is read from the destination after the layers are disposed; the
            // content length is the count of source bytes seen by the outer digest.
            sdata.StreamLength = Destination.Length;
            sdata.ContentLength = source_length;
            sdata.ContentOffset = ContentOffset;

            return sdata;
        }

        /// <summary>
        /// Create protection.
        /// </summary>
        /// <param name="contentkey">The contentkey.</param>
        /// <returns>The protection parameters.</returns>
        private ProtectionParameters CreateProtection(byte[] contentkey)
        {
            // Only the method is carried over from Protection, and the content key from
            // ComputeDigest is added.
            return new ProtectionParameters()
            {
                Method = Protection.Method,
                /// Copies the encryption parameters as well as the content digest
                ContentKey = contentkey,
            };
        }

        /// <summary>
        /// Creates the compress stream.
        /// </summary>
        /// <param name="compression">The compression method.</param>
        /// <param name="cascade">The downstream stream.</param>
        /// <returns>The Stream.</returns>
        private Stream CreateCompressStream(CompressionMethod compression, Stream cascade)
        {
            Stream result;
            if (compression == CompressionMethod.GZIP)
            {
                // Passing leaveOpen as true keeps the lower layer open when this one is disposed;
                // CascadeUnwind disposes each layer itself.
                result = new GZipStream(cascade, CompressionMode.Compress, true);
            }
            else
            {
                throw new NotSupportedException("E4259-18: compression method " +
                    compression.ToString() + " was not supported.");
            }
            return result;
        }
    }
}
