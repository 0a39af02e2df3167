/*
 * A fluent builder that collects a repository, a content key, an optional content length and
 * segments, and turns them into a stream locator. Each With method changes the builder and returns
 * it for chaining. Result builds the locator on first access, freezing the segment map first, and
 * returns that same locator on every later access.
 */
namespace DORLERIA.Streams
{
    using System;
    using DORLERIA.Repositories;
    using DORLERIA.Streams.Caching;

    public class LocatorBuilder
    {
        private readonly Lazy<IStreamLocator> _result;

        /// <summary>
        /// Stored in the form StreamKeyManager.Intern returns, not as the raw array the caller
        /// passed in.
        /// </summary>
        public byte[] ContentKey { get; private set; }
        public long? ContentLength { get; private set; }
        public IRepositoryLocator Repository { get; private set; }
        public IStreamLocator Result => this._result.Value;

        public StreamSegmentMap Segments { get; }

        public LocatorBuilder()
        {
            this._result = new Lazy<IStreamLocator>(this.ValidateResult);
            this.Segments = new StreamSegmentMap();
        }

        protected void Check(bool condition, string message = null)
        {
            if (!condition) throw new ApplicationException(message ?? @"M4258-01: locator builder error.");
        }

        /// <summary>
        /// The map is frozen before it is handed to the locator, which then holds this builder's
        /// map.
        /// </summary>
        private IStreamLocator ValidateResult()
        {
            this.Segments.Freeze();
            return Streams.StreamLocator4252.CreateLocator(Repository, this.Segments, ContentKey, ContentLength);
        }

        public LocatorBuilder WithContentKey(byte[] contentkey)
        {
            this.ContentKey = StreamKeyManager.Intern(contentkey);
            return this;
        }

        public LocatorBuilder WithContentLength(long? contentlength = null)
        {
            this.ContentLength = contentlength;
            return this;
        }
        public LocatorBuilder WithRepository(IRepositoryLocator repository)
        {
            this.Repository = repository;
            return this;
        }
        public LocatorBuilder WithSegment(StreamSegment segment)
        {
            return this.WithSegment(offset: 0, segment);
        }

        /// <summary>
        /// The length comes from the segment's StreamLength, and the segment is read from its own
        /// offset 0.
        /// </summary>
        public LocatorBuilder WithSegment(long offset, StreamSegment segment)
        {
            this.Segments.Write(offset: offset, length: segment.StreamLength, baseoffset: 0, segment);
            return this;
        }
        public LocatorBuilder WithSegment(long offset, long length, StreamSegment segment)
        {
            this.Segments.Write(offset: offset, length: length, baseoffset: 0, segment);
            return this;
        }
        /// <summary>
        /// Copies the given map into the builder's own map rather than keeping a reference to it.
        /// </summary>
        public LocatorBuilder WithSegmentMap(StreamSegmentMap map)
        {
            this.Segments.Copy(map);
            return this;
        }
    }
}
