using System.Linq;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Collections.Generic;

using System.IO;
using System;

using DORLERIA.Extensions;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using Common;
using DORLERIA.Diagnostics;
using DORLERIA.Streams.Segments;

namespace DORLERIA.FileSystems.Aggregation
{
    /// <summary>
    /// Implements an instance of StreamContentAggregate.
    /// </summary>
    internal class StreamContentAggregate: IDisposable
    {
        private readonly List<AggregateContainer> _containerlist;
        public ILocalStreamRepository LSR { get; }

        /// <summary>
        /// Validates the aggregate instance as an implementation container for binding new content if demanded.
        /// </summary>
        /// <param name="bytesrequired">The number of bytes required for a content item to belong to an aggregate container.</param>
        /// <returns>Returns the AggregateContainer instance.</returns>
        private AggregateContainer GetCurrent(long bytesrequired)
        {
            var result = _containerlist.LastOrDefault();

            // A new container is started when there is none, the last one was installed, or the
            // content would push it past its size limit.
            if (result == null || result.IsClosed || !result.CanAccomodate(bytesrequired))
            {
                result = new(LSR);
                _containerlist.Add(result);
            }

            return result;
        }

        /// <summary>
        /// Constructs the stream container by initializing represented data members.
        /// </summary>
        /// <param name="lsr">Sets the LSR of the container.</param>
        /// <exception cref="ArgumentNullException">Throws an ArgumentNullException, if the LSR is null value.</exception>
        public StreamContentAggregate(ILocalStreamRepository lsr)
        {
            LSR = lsr ?? throw new ArgumentNullException(nameof(lsr));

            _containerlist = new();
        }

        private bool Verbose => ClassTrace.IsTraceEnabled(typeof(StreamContentAggregate));

        public override string ToString() => GetType().Name;

        /// <summary>
        /// This method is not used.
        /// </summary>
        /// <param name="condition">This argument is ignored.</param>
        /// <param name="message">This argument is ignored.</param>
        /// <param name="data">This argument is ignored.</param>
        [System.Diagnostics.Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data) { }

        /// <summary>
        /// Logs a trace message.
        /// </summary>
        /// <param name="condition">A condition that when evaluates to false will trigger this method to return without executing its body statement.</param>
        /// <param name="severity">The severity of the trace message being logged.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="data">Additional details available or executable closures to parialize data for the messge tracer.</param>
        [System.Diagnostics.Conditional("DEBUG")]
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition) Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// Throws an ApplicationException, if the arument condition is false.
        /// </summary>
        /// <param name="condition">The argument to check.</param>
        /// <param name="message">An optional descriptive message.</param>
        protected static void Check(bool condition, string message = null) { if (!condition) throw new ApplicationException(message ?? "M4928-12: aggregate check error."); }

        public void Dispose()
        {
        }

        /// <summary>
        /// Aggregates an IStreamContent possibly by wrapping it in a new implementation instance of IStreamContent and IAggregateStreamContent that is returned to the caller.
        /// </summary>
        /// <param name="content">The content to aggregate if possible.</param>
        /// <returns>Returns a new instance that implments IStreamContent and IAggregateStreamContent or the same as the input content, if the aggregation step is not successful.</returns>
        public IStreamContent AddContent(IStreamContent content)
        {
            IStreamContent result;

            // Content that is already aggregated is returned unchanged, so aggregating twice is
            // harmless.
            if (!content.IsAggregated)
            {
                var locator = LocatorFormatter.FromSourceString(content.Source);

                // Only content stored as exactly one whole repository stream, starting at offset
                // 0, can be copied into a container; anything else is passed through as is.
                if (locator != null && 1 == locator.Segments.SegmentCount)
                {
                    var segment = locator.Segments.Segments.First();

                    if (segment != null && segment.Format == SegmentFormat.Content)
                    {
                        if (segment is RepositorySegment repositorysegment && 0 == repositorysegment.StreamOffset)
                        {
                            Stream source = null;
                            AggregateContainer aggregate;
                            long aggregateoffset;
                            var bytesrequired = repositorysegment.StreamLength;

                            // The container is picked before reading, so a failed read may leave a
                            // freshly created, empty container at the end of the list.
                            aggregate = GetCurrent(bytesrequired);

                            try
                            {
                                source = LSR.ReadFile(repositorysegment.StreamKey);
                                // The offset has to be captured before the append, since AddStream
                                // advances the position.
                                aggregateoffset = aggregate.Stream.Position;
                                aggregate.AddStream(source);
                                result = new AggregatedStreamContent(aggregate, content, locator, repositorysegment, aggregateoffset);
                            }
                            catch (Exception)
                            {
                                result = content;
                            }
                            finally
                            {
                                source?.Dispose();
                            }
                        }
                        else
                            result = content;
                    }
                    else
                        result = content;
                }
                else
                    result = content;
            }
            else
                result = content;

            return result;
        }
    }
}
