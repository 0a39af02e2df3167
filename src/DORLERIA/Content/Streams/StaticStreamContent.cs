using System;

namespace DORLERIA.Content.Streams
{
  /// <summary>
  /// Stored content: the digest of the original bytes, their size and the source (the serialized
  /// locator) it is read from. A null source keeps the content comparable by digest but not
  /// readable.
  /// </summary>
  public class StaticStreamContent : StreamContentBase, IStaticStreamContent
  {
    private readonly byte[] _originaldigest;
    private readonly long? _filesize;
    private readonly string _source;
    private readonly bool _isaggregate;

    public StaticStreamContent(byte[] originaldigest, long? filesize, string specifier, bool isaggregate = false)
    {
      _originaldigest = originaldigest;
      _filesize = filesize;
      _source = specifier;
      _isaggregate = isaggregate;
    }

    /// <summary>
    /// A new incarnation of the same content, without its selected repository and content source.
    /// </summary>
    public StaticStreamContent(IStaticStreamContent content)
      : this(content.OriginalDigest, content.FileSize, content.Source, content.IsAggregated)
    {
    }

    public override byte[] OriginalDigest => _originaldigest;
    public override long? FileSize => _filesize;
    public override string Source => _source;
    public override bool IsAggregated => _isaggregate;

    /// <summary>
    /// Sets the source the content is opened through and returns this instance.
    /// </summary>
    public StaticStreamContent WithContentSource(IDynamicContentSource source)
    {
      ContentSource = source;
      return this;
    }

    public override string ToString() => GetType().Name + "(" + ID + ")";
  }
}
