/*
 * Writes the content of a stream locator into a repository and returns a persistent locator for
 * it. A plan is built first: either fragmentation of the whole content or, when an enclosing write
 * context asks for a segment map, one task per readable segment, chosen by segment type, plus a
 * digest task when no content key is known. Combine merges tasks into a composite, and the write
 * result's segments form a new locator. If that locator's encoded data exceeds the repository's
 * inline limit or it has more than one segment, it is wrapped as a deferred locator and written
 * again through the same method.
 */
using System;
using System.IO;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Common;
using Common.Segmentation;

using DORLERIA.Diagnostics;
using DORLERIA.Repositories;
using DORLERIA.Streams;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;
using DORLERIA.Streams.IO;
using DORLERIA.Streams.IO.Contexts;
using DORLERIA.Streams.IO.Write;
using DORLERIA.Streams.Abstract;

namespace DORLERIA.Repositories;

public class RepositoryWriter : RepositoryIoBase, IRepositoryWriter
{
	public IRepositoryBindingSource BindingSource { get; private set; }
    public ProtectionParameters? Protection { get; private set; }
	public CompressionMethod Compression { get; private set; }

    public Int64 MaximumFragmentLength => this.FP.MaximumFragmentLength;

    /// <summary>
    /// Read from the current IoContext on every access.
    /// </summary>
    internal FragmentationParameters FP => IoContext.GetFragmentationParameters();
    /// <summary>
    /// True when any enclosing RepositoryWriteContext requests a segment map.
    /// </summary>
    protected Boolean UseSegmentMap => IoContext.GetAncestors<RepositoryWriteContext>().Any(e => e.UseSegmentMap);

    public RepositoryWriter(){ }

    protected override Boolean Verbose => base.Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryWriterTraceFlag));

    protected Boolean ShowPlan => ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryWriterDataTraceFlag));
    protected Boolean ShowDeferring => this.ShowIO; // logically related


	/// <summary>
	/// The fluent setters change this instance and return it; protection and compression are passed
	/// to each stream write task.
	/// </summary>
	public RepositoryWriter WithProtection(ProtectionParameters argument)
	{
		Protection = argument;
		return this;
    }

    public RepositoryWriter WithCompression(CompressionMethod argument)
	{
		Compression = argument;
		return this;
	}

	public RepositoryWriter WithBindingSource(IRepositoryBindingSource rbs)
	{
		BindingSource = rbs;
		return this;
	}

    /// <summary>
    /// Blocks on the asynchronous write; failures surface wrapped in an AggregateException.
    /// </summary>
    public IStreamLocator Write(IStreamLocator locator)
    {
		return WriteAsync(locator).Result;
    }

    public async Task<IStreamLocator> WriteAsync(IStreamLocator locator)
	{
		RepositoryWriteTask plan;

		// The plan is built inside this context, which is disposed before the plan runs.
		using (new RepositoryWriteContext("WriteAsync", false))
		{
			plan = BuildPlan(locator);
		}

		var writeresult = await plan.Start();

		var rdata = new LocatorData();

		rdata.Segments = writeresult.Segments.ToArray();
		rdata.ContentLength = locator.ContentLength;
		// A key carried by the source locator wins; otherwise it comes from the digest or a single
		// content segment.
		rdata.ContentKey = locator.ContentKey ?? DeriveContentKey(writeresult);

		var value = new LocatorFactory(null).Load(rdata);		// not using a repository context

		// The deferred wrapper is itself written, and that call checks its own result the same
		// way.
		if (ShouldDeferLocator(value))
		{
			value = new LocatorFactory(null).CreateDeferred(value, null);

			using (new RepositoryWriteContext("RepositoryWriter.WriteDeferred", true))
			{
				value = await WriteAsync(value);
			}
		}

		Check(value.IsPersistent);
		return value;
	}

	internal FragmentationParameters GetFragmentationParameters()
	{
		return IoContext.GetFragmentationParameters();
    }

    ////
    /// Create write task
    //

    private RepositoryWriteTask BuildPlan(IStreamLocator locator)
	{
		RepositoryWriteTask plan;

		if (this.UseSegmentMap == false)
		{
			plan = this.BuildFragmentationPlan(locator);
		}
		else
		{
            // The segment plan is null when every read instruction has null content, in which case
            // the whole content is fragmented instead.
            var range = locator.Read(0, locator.ContentLength);

            plan = BuildSegmentPlan(range) ?? this.BuildFragmentationPlan(locator);

			// The digest task is added only when no key exists, so DeriveContentKey has a digest
			// to use.
			if (locator.ContentKey == null)
			{
				var digestTask = new RepositoryDigestTask(new DORLERIAStream(locator, true, (IRepositoryBindingSource?)null));
					
				plan = this.Combine(digestTask, plan);
			}
        }

        return plan;
	}

    private RepositoryWriteTask BuildFragmentationPlan(IStreamLocator locator)
    {
        return new RepositoryWriteFragmentedTask(this, locator);
    }

    private RepositoryWriteTask? BuildSegmentPlan(IEnumerable<ReadInstruction<StreamSegment>> list)
	{
		RepositoryWriteTask? task = null;

		foreach (var ri in list)
		{
			if (ri.Content != null) // could propagate null segments, ignore them for now
			{
				var section = new StreamSection(ri.FileOffset, ri.Length);
				var current = BuildSegmentPlan(section, ri.ContentOffset, ri.Content);

				task = Combine(task, current);
            }
        }

        return task;
	}

	/// <summary>
	/// Chooses a task by segment type: locator segments recurse into the referenced locator,
	/// repository segments are cloned, and direct and buffer segments are written as streams. Null
	/// segments give no task; any other type throws.
	/// </summary>
	private RepositoryWriteTask BuildSegmentPlan(StreamSection section, Int64 contentoffset, StreamSegment content)
	{
		RepositoryWriteTask? plan = null;

		if (content is LocatorSegment lseg) plan = this.CreateLocatorCopyTask(section, contentoffset, lseg);
		else if (content is RepositorySegment rseg) plan = new RepositoryCloneTask(section, contentoffset, rseg);
		else if (content is DirectStreamSegment dseg) plan = this.CreateSegmentWriteTask(section, contentoffset, dseg);
		else if (content is BufferSegment bseg)
		{
			Check(bseg.StreamLength < this.MaximumFragmentLength, "R4259-29: TODO: buffersegment fragmentation.");

			CacheStream cstream;

			// LocatorData segments are written whole from their own content range, not sliced to
			// the section.
			if (bseg.Format == SegmentFormat.LocatorData)
			{
				cstream = CacheStreamManager.Instance.Allocate(bseg.Buffer, bseg.ContentOffset, bseg.ContentLength);
			}
			else
			{
				Check(section.Length == bseg.ContentLength);
                cstream = CacheStreamManager.Instance.Allocate(bseg.Buffer, contentoffset, section.Length);
			}

			plan = this.CreateStreamWriteTask(section, cstream, bseg);
        }
        else if (content != null && content is NullSegment == false) throw new NotSupportedException($"E4258-10: segment [{content}] was not supported.");

        return plan;
    }

    private RepositoryWriteTask CreateSegmentWriteTask(StreamSection section, Int64 segmentoffset, DirectStreamSegment segment)
    {
		Stream sectionstream;
		RepositoryWriteTask plan;

        // Segments shorter than the maximum fragment length are written as one stream; longer ones
        // are split.
        if (segment.StreamLength < this.MaximumFragmentLength)
        {
			if (segment.Format == SegmentFormat.LocatorData)
			{
                sectionstream = segment.GetStream(segment.ContentOffset, segment.ContentLength);
            }
			else
			{
                sectionstream = segment.GetStream(segmentoffset, section.Length);
            }

			plan = CreateStreamWriteTask(section, sectionstream, segment);
        }
        else
        {
			plan = CreateFragmentationTask(section, segmentoffset, segment);
        }

        return plan;
    }

    private RepositoryWriteTask CreateStreamWriteTask(StreamSection section, Stream sectionstream, StreamSegment segment)
    {
        return new RepositoryWriteStreamTask(this, sectionstream, section, segment.Format, this.Protection, this.Compression);
    }

    /// <summary>
    /// Splits a large segment into fragments of at most MaximumFragmentLength, advancing the write
    /// and read offsets together. With a maximum of 4 and a section from 0 to 10, fragments are
    /// (0,4), (4,4) and (8,2); a digest task over the whole section is added last.
    /// </summary>
    private RepositoryWriteTask CreateFragmentationTask(StreamSection section, Int64 segmentoffset, DirectStreamSegment segment)
    {
		Stream current;
		Int64 L, length, rofs, wofs;
		RepositoryWriteTask? rc = null;

		if (segment.Format == SegmentFormat.LocatorData)
		{
			section = new StreamSection(segment.ContentOffset, segment.ContentLength);
		}

		L = section.Offset;
		wofs = section.Limit;
        rofs = segmentoffset;

		// The segment must be exactly as long as the section being written.
		Check(segment.StreamLength == wofs - L);

        while (L < wofs)
		{
			length = Math.Min(MaximumFragmentLength, wofs - L);
			current = segment.GetStream(rofs, length);

			rc = Combine(rc, new RepositoryWriteStreamTask(this, current, new StreamSection(L, length), segment.Format, this.Protection, this.Compression));

			L += length;
			rofs += length;
		}

		rc = Combine(rc, new RepositoryDigestTask(segment.GetStream(segmentoffset, section.Length)));
		return rc;
	}

	/// <summary>
	/// Reads the referenced locator at the section offset plus the segment's stream offset and
	/// plans its instructions recursively, so nested locators are flattened into their underlying
	/// segments.
	/// </summary>
	private RepositoryWriteTask? CreateLocatorCopyTask(StreamSection section, Int64 segofs, LocatorSegment lseg)
	{
		var contentoffset = segofs + lseg.StreamOffset;
		var contentlength = section.Length;
		var range = lseg.Locator.Read(contentoffset, contentlength);
		return BuildSegmentPlan(range);
	}

	/// <summary>
	/// Null-tolerant merge: one null side returns the other; if a is already a composite, b is
	/// added to it through WithTask, otherwise a new composite holds a then b.
	/// </summary>
	private RepositoryWriteTask? Combine(RepositoryWriteTask? a, RepositoryWriteTask? b)
    {
		RepositoryWriteTask? result;

		if (a == null && b == null) result = null;
		else if (a == null) result = b;
		else if (b == null) result = a;
		else if (a is RepositoryWriteCompositeTask c)
        {
			result = c.WithTask(b);
		}
        else
        {
            result = new RepositoryWriteCompositeTask().WithTask(a).WithTask(b);
		}

		return result;
    }

	/// <summary>
	/// A locator without a repository is measured against the repository named ".". With an inline
	/// limit of 256, encoded data of 300 bytes is deferred, and so is any locator with two or more
	/// segments.
	/// </summary>
	private Boolean ShouldDeferLocator(IStreamLocator locator)
	{
		var rc = false;
		var repository = locator.Repository;

		if (repository == null) repository = this.Manager.GetRepositoryLocator(".");

		var encodedlength = locator.EncodedData.Length;
		var inlinelimit = repository.MaximumInlineContentLength;

		if (inlinelimit < encodedlength)
		{
			rc = true;
		}
		else if (1 < locator.Segments.SegmentCount)
		{
			rc = true;
		}

		return rc;
    }

	/// <summary>
	/// A digest from the write result is used as the key directly when present.
	/// </summary>
	private Byte[]? DeriveContentKey(RepositoryWriteResult writeresult)
	{
		Byte[]? result;
		var digest = writeresult.Digest;

		if (digest is not null)
		{
			result = digest;
		}
		else
		{
			// Without a digest, a key is taken only from exactly one content segment; otherwise
			// null is returned with a warning.
			var seg = writeresult.Segments.Count == 1 ? writeresult.Segments[0] : null;

			if (seg != null && seg.Format == SegmentFormat.Content)
			{
				result = seg.ContentKey;
			}
			else
			{
				this.Warning(true, $"W4258-21: unable to derive content-key from write-result:", ObjectDebugFormatter.ToDebugString(writeresult));

				result = null;
			}
		}

		return result;
	}
}
