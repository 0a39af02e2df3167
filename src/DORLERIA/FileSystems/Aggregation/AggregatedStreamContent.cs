using System.Net.Http;
using System.Collections.Concurrent;
using System.IO;
using System;

using Common;
using DORLERIA.Content;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Diagnostics;
using DORLERIA.Streams.Segments;
using DORLERIA.Messages;

namespace DORLERIA.FileSystems.Aggregation
{
    internal partial class AggregatedStreamContent: IStreamContent, IAggregateStreamContent, IStaticStreamContent
    {
        private readonly Lazy<IStreamLocator> _locator;
        private readonly Lazy<string> _source;
        protected AggregateContainer Container { get; }
        public IDynamicContentSource ContentSource => null;
        public long? FileSize => OriginalContent.FileSize;
        public bool IsAggregated => true;
        public bool IsDynamic => false;
        protected IStreamLocator Locator => _locator.Value;
        public IStreamContent OriginalContent { get; }
        public byte[] OriginalDigest => OriginalContent.OriginalDigest;
        public IStreamLocator OriginalLocator { get; }
        private RepositorySegment OriginalSegment { get; }
        public string Source => _source.Value;
        public object SelectedRepository => null;
        public long TargetOffset { get; }

        public AggregatedStreamContent(AggregateContainer container, IStreamContent content, IStreamLocator locator, RepositorySegment segment, long offset)
        {
            Container = container;
            OriginalLocator = locator;
            OriginalSegment = segment;
            OriginalContent = content;
            TargetOffset = offset;
            _locator = new(ValidateLocator);
            _source = new(ValidateSource);
        }

        public override string ToString() => GetType().Name;

        /// <summary>
        /// Throws an ApplicationException, if the arument condition is false.
        /// </summary>
        /// <param name="condition">The argument to check.</param>
        /// <param name="message">An optional descriptive message.</param>
        protected static void Check(bool condition, string message = null) { if (!condition) throw new ApplicationException(message ?? "M4930-07: aggregated stream check."); }

        /// <summary>
        /// Validates the content stream locator given the privately stored original locator and the target offset within the aggregate implementation container instance.
        /// </summary>
        /// <returns>Returns an IStreamLocator instance.</returns>
        private IStreamLocator ValidateLocator()
        {
            IStreamLocator result;

            var source = OriginalSegment;

            // With a single stream the container adds nothing, so the original locator is kept and
            // the container is never installed for it.
            if (1 < Container.NumberOfStreams)
            {
                // Resolving a locator closes the shared container for good; later content starts a
                // new container.
                Container.Close();

                var key = Container.StreamKey;

                var destination = new RepositorySegment(source, key, TargetOffset);

                var map = new StreamSegmentMap();

                // Maps the whole content, from offset 0 for its full length, onto the installed
                // container at TargetOffset; for example, a 1000-byte stream stored at offset 4096
                // reads container bytes 4096 to 5095.
                map.Write(0, source.ContentLength, 0, destination, 0);

                result = new LocatorFactory(null).Create(map, OriginalDigest, FileSize);
            }
            else
                result = OriginalLocator;

            // Both paths must yield a persistent, keyed locator; otherwise the source string would
            // point to nothing durable.
            Check(result.IsPersistent);
            Check(result.ContentKey != null);

            return result;
        }

        /// <summary>
        /// Gets the string serialization of the content stream locator.
        /// </summary>
        /// <returns>Returns a string.</returns>
        private string ValidateSource() => LocatorFormatter.ToSourceString(Locator);

        /// <summary>
        /// Calculates the checksum of the original content.
        /// </summary>
        /// <returns>Returns a byte array.</returns>
        public byte[] CalculateDigest() => OriginalContent.OriginalDigest;

        /// <summary>
        /// Reads the content where it is stored now, in the aggregate container.
        /// </summary>
        /// <returns>Returns a read-only stream.</returns>
        public Stream GetContent() => new DORLERIAStream(Locator, forreadonly: true);

        /// <summary>
        /// Wrapper for LSR binding.
        /// </summary>
        /// <param name="requestor">The requestor of this object.</param>
        /// <returns>Returns a boolean, always true.</returns>
        public bool Pin(object requestor) => true;
        /// <summary>
        /// Accepts and ignores the selection, because this content always reports no selected
        /// repository.
        /// </summary>
        public void SetSelectedRepository(object argument) { }

        /// <summary>
        /// Wrapper for LSR binding.
        /// </summary>
        /// <param name="requestor">The requestor of this object.</param>
        /// <returns>Returns a boolean, always true.</returns>
        public bool UnPin(object requestor) => true;
    }
}
