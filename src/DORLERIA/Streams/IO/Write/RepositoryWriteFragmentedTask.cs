/*
 * Writes the content described by a stream locator to the repository in fragments and builds a
 * tree of locator blocks over them. WorkAsync walks the content in sections of at most
 * MaximumFragmentLength bytes. Each section is digested into a shared SHA-256 digestor, written as
 * a Content segment, and pushed onto a stack whose levels hold up to MaximumNumberOfSegments
 * segments. When a level is full, BlockWrite serializes it as one LocatorData segment, which is
 * merged into the level below. Unwind finally collapses the stack into one root segment and
 * records the overall content digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Repositories;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;

using Security.Streams;

using ArgumentNullException = System.ArgumentNullException;
using InvalidOperationException = System.InvalidOperationException;

namespace DORLERIA.Streams.IO.Write
{
    internal class RepositoryWriteFragmentedTask : RepositoryWriteTask
    {
        public long ContentLength
        {
            get { return Locator.ContentLength; }
        }

        public IStreamLocator Locator { get; private set; }

        protected StreamSegmentMap SourceMap
        {
            get { return Locator.Segments; }
        }

        protected long MaximumFragmentLength
        {
            get { return FP.MaximumFragmentLength; }
        }

        protected int MaximumNumberOfSegments
        {
            get { return FP.MaximumNumberOfSegments; }
        }

        protected RepositoryWriter Parent { get; private set; }
        protected SHA256DigestWriteStream Digestor { get; private set; }
        /// <summary>
        /// The parameters are taken from the parent once, in the constructor.
        /// </summary>
        protected FragmentationParameters FP { get; private set; }

        public RepositoryWriteFragmentedTask(RepositoryWriter parent, IStreamLocator locator)
        {
            Parent = parent;
            Locator = locator;
            Digestor = new SHA256DigestWriteStream();
            FP = parent.FP;
        }

        public override void Begin()
        {
            // The work runs on a thread-pool task, so Begin returns before any section is written.
            Task.Factory.StartNew(WorkAsync);
        }

        private async void WorkAsync()
        {
            long offset = 0;
            Exception error = null;

            Stack<RepositoryWriteResult> stack = new Stack<RepositoryWriteResult>();

            IRepositoryBindingSource bs = Parent.BindingSource;

            try
            {
                while (offset < ContentLength)
                {
                    // For example, 10,000 bytes with a 4,096-byte maximum give sections of 4,096,
                    // 4,096 and 1,808 bytes.
                    long section_size = Math.Min(MaximumFragmentLength, ContentLength - offset);
                    StreamSection section = new StreamSection(offset, section_size);

                    /// Create a new source locator for the section of the
                    /// input view.
                    StreamSegmentMap map = new StreamSegmentMap(SourceMap, offset, section.Length);

                    /// Digest the contents of the segment as we go, reading the
                    /// segment map into a buffered stream used for both copy and
                    /// digest operations.
                    DORLERIAStream sectionstream;
                    RepositoryWriteResult result;
                    // The section stream is read twice, first into the digestor and then by the
                    // write task, so Position is reset to zero before each pass.
                    using (sectionstream = new DORLERIAStream(map, true, bs))
                    {
                        /// Copy the buffer into both 
                        sectionstream.Position = 0;
                        // The digestor is shared across sections, so it accumulates the digest of
                        // the whole content in section order.
                        await sectionstream.CopyToAsync(Digestor);

                        sectionstream.Position = 0;
                        var task = CreateWriteStreamTask(sectionstream, section, SegmentFormat.Content);
                        result = await task.Start();
                    }

                    await FragmentPush(stack, result);

                    offset += section.Length;
                }

                await Unwind(stack);
            }
            catch (Exception error_)
            {
                error = error_;
            }

            SetComplete(error);
        }

        private async Task Unwind(Stack<RepositoryWriteResult> stack)
        {
            IEnumerable<SegmentData> result_segments = null;
            // Levels are popped from the top. A level holding several segments is written as a
            // block, and that block's single segment is merged into the level below, until only
            // one level is left.
            while (0 < stack.Count)
            {
                RepositoryWriteResult next = stack.Pop();
                if (1 < next.Segments.Count)
                {
                    RepositoryWriteResult flatten = await BlockWrite(next.Segments);

                    if (0 < stack.Count)
                    {
                        await FragmentPush(stack, flatten);
                    }
                    else
                    {
                        // With nothing below, the flattened block is the root and the loop ends.
                        result_segments = flatten.Segments;
                        break;
                    }
                }
                else
                {
                    if (0 < stack.Count)
                    {
                        await FragmentPush(stack, next);
                    }
                    else
                    {
                        // A lone remaining segment needs no block and becomes the root; the stack
                        // is now empty, so the loop ends.
                        result_segments = next.Segments;
                    }
                }
            }

            // The digest covers every section's content, as read in WorkAsync.
            Result.Digest = Digestor.GetDigest();

            // This stays null when nothing was written, for example when ContentLength is zero,
            // and Result then gets no segments.
            if (result_segments != null)
            {
                Result.Segments.AddRange(result_segments);
            }
        }

        private async Task FragmentPush(Stack<RepositoryWriteResult> stack, RepositoryWriteResult argument)
        {
            if (stack.Count == 0)
            {
                stack.Push(argument);
            }
            else
            {
                RepositoryWriteResult peek = stack.Peek();
                // For example, with a limit of 4, pushes fill the top level until it holds four
                // segments. The next push writes those four as one block, merges the block's
                // segment into the level below (or makes it the new bottom level), and pushes the
                // new result as a fresh top.
                if (peek.Segments.Count < MaximumNumberOfSegments)
                {
                    // We can add to the last stack level on the stack...
                    peek.Segments.AddRange(argument.Segments);
                }
                else
                {
                    stack.Pop();
                    /// Create a new block file and pop to the new stack
                    RepositoryWriteResult flatten = await BlockWrite(peek.Segments);
                    await FragmentPush(stack, flatten);
                    stack.Push(argument);
                }
            }
        }

        private async Task<RepositoryWriteResult> BlockWrite(List<SegmentData> segments)
        {
            /// These are the original segment references. We are now going create a new
            /// locator indexing these segments, and serialize that indexing to the cache
            /// and then to the repository.
            LocatorData locator = new LocatorData()
            {
                Segments = segments.ToArray()
            };

            /// Convert the locator's file offsets so they start at zero,
            /// maintaining all other data as is.
            SegmentData first = locator.Segments.First();
            SegmentData last = locator.Segments.Last();

            // The block's range runs from the first segment's file offset to the end of the last.
            // For example, segments at 8192..12288 and 12288..16384 give offset 8192 and length
            // 8192.
            long streamoffset = first.FileOffset;
            long streamlength = (last.FileOffset + last.FileLength) - streamoffset;

            RepositoryWriteResult result;

            foreach (SegmentData m in locator.Segments)
            {
                // Offsets are rebased to zero, so 8192 and 12288 become 0 and 4096. This changes
                // the SegmentData objects that the popped result also holds.
                m.FileOffset -= streamoffset;
            }

            using (CacheStream stream = new CacheStream())
            {
                /// We are wrapping the locator into protected content, so
                /// store it in plain text format.
                LocatorSerializer ls = new LocatorSerializer();
                ls.Serialize(locator, stream);
                stream.Position = 0;

                StreamSection section = new StreamSection(streamoffset, streamlength);

                // The serialized locator is written like any other section, with the parent's
                // protection and compression. Its section carries the range from before rebasing.
                RepositoryWriteTask write = CreateWriteStreamTask(stream, section, SegmentFormat.LocatorData);
                result = await write.Start();

                // A block write must yield exactly one segment, which lets it stand for the whole
                // level in the level below.
                Check(1 == result.Segments.Count, "E4308-07: expected one segment.");
            }

            return result;
        }

        private RepositoryWriteTask CreateWriteStreamTask(Stream source, StreamSection section, SegmentFormat format)
        {
            // Every write uses the parent's protection and compression settings.
            return new RepositoryWriteStreamTask(
                Parent,
                source, // stream buffer
                section, // all of it
                format,
                Parent.Protection,
                Parent.Compression);
        }
    }
}
