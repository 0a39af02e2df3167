/*
 * Collects copies of several source streams into one temporary file and installs that file into
 * the local stream repository as a single stream. The file is created on first access to Stream,
 * and AddStream appends at the current position. Close runs the install at most once, after which
 * IsClosed is true and StreamKey can be read. Dispose closes and deletes the temporary file if one
 * was created.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System;

using Common;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Replication.Data;
using DORLERIA.Diagnostics;
using DORLERIA.Streams.Data;

namespace DORLERIA.FileSystems.Aggregation
{
    internal class AggregateContainer: IDisposable
    {
        private readonly Lazy<FileStream> _stream;
        private readonly Lazy<CacheInstallResult> _cacheresult;
        public FileStream Stream => _stream.Value;
        public byte[] StreamKey => CacheResult.StreamKey;
        private ILocalStreamRepository LSR { get; }
        private CacheInstallResult CacheResult => _cacheresult.Value;
        public bool IsClosed => _cacheresult.IsValueCreated;
        public int ID { get; }
        public long ContainerSizeLimit => 0x40 << 12;
        public int NumberOfStreams { get; private set; }

        public AggregateContainer(ILocalStreamRepository lsr)
        {
            LSR = lsr ?? throw new ArgumentNullException(nameof(lsr));
            ID = ObjectNumberFactory.GetNextID();
            _stream = new(ValidateStream);
            _cacheresult = new(ValidateCacheResult);
        }

        public override string ToString() => GetType().Name + "(" + ID + ")";

        private FileStream ValidateStream() => File.Open(LSR.GetTemporaryFile(), FileMode.Create, FileAccess.ReadWrite);

        /// <summary>
        /// Rewinds first because appends leave the position at the end, and the install reads from
        /// the current position. The asynchronous install is waited on synchronously.
        /// </summary>
        private CacheInstallResult ValidateCacheResult()
        {
            Stream.Position = 0;
            return LSR.InstallStreamAsync(Stream).Result;
        }

        public void Dispose()
        {
            if (_stream.IsValueCreated)
            {
                var spn = _stream.Value.Name;
                _stream.Value.Dispose();
                File.Delete(spn);
            }
        }

        public void AddStream(Stream source)
        {
            source.CopyTo(Stream);
            NumberOfStreams++;
        }

        public void Close() => _ = CacheResult;

        /// <summary>
        /// A container whose file has not yet been created accepts any size. Otherwise the check is
        /// strict, and the limit is 0x40 &lt;&lt; 12 = 262,144 bytes. With 200,000 bytes written, a
        /// request of 62,144 gives 262,144, which is not below the limit, so it is refused.
        /// </summary>
        public bool CanAccomodate(long bytesrequired)
        {
            return !_stream.IsValueCreated || (_stream.Value.Length + bytesrequired) < ContainerSizeLimit;
        }
    }
}
