using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DORLERIA.Streams;

namespace DORLERIA.Content.Streams
{
  /// <summary>
  /// Content as a namespace holds it: the content that was written, and the stored copies of it
  /// that repositories took (RegisterStaticContent), at most one per repository. Current is the
  /// one whose repository the owner scores highest; the written content while no copy scores above
  /// it. The other members act on Current, pinning on the written content.
  /// </summary>
  public class DirectedStreamContent : IDirectedStreamContent
  {
    private readonly List<IStreamContent> _items;

    public IDirectedStreamOwner Owner { get; }

    public DirectedStreamContent(IDirectedStreamOwner owner, IStreamContent content)
    {
      content = content ?? throw new ArgumentNullException(nameof(content));
      Owner = owner;
      _items = content is DirectedStreamContent other ? other.Items.ToList() : [content];
    }

    public IStreamContent Current
    {
      get
      {
        lock (_items)
        {
          // The first of the best scores wins, so equal scores keep the written content.
          var result = _items[0];
          var best = GetScore(result);
          foreach (var item in _items.Skip(1))
          {
            var score = GetScore(item);
            if (best < score)
            {
              result = item;
              best = score;
            }
          }
          return result;
        }
      }
    }

    public IEnumerable<IStreamContent> Items
    {
      get
      {
        lock (_items)
        {
          return _items.ToArray();
        }
      }
    }

    public IPendingWrite PendingWrite { get; set; }

    public byte[] OriginalDigest => Current.OriginalDigest;
    public long? FileSize => Current.FileSize;
    public string Source => Current.Source;
    public bool IsAggregated => Current.IsAggregated;
    public bool IsDynamic => Current.IsDynamic;
    public object SelectedRepository => Current.SelectedRepository;
    public IDynamicContentSource ContentSource => Current.ContentSource;

    public override string ToString() => GetType().Name + "(" + Current + ")";

    public bool IsOwner(IDirectedStreamOwner owner) => Owner == owner;

    /// <summary>
    /// A copy for a repository that already has one is not added.
    /// </summary>
    public void RegisterStaticContent(IStreamContent sc)
    {
      lock (_items)
      {
        if (!HasRepository(sc.SelectedRepository))
          _items.Add(sc);
      }
    }

    public bool HasRepository(object r) => TryGetRepositoryContent(r, out _);

    public bool TryGetRepositoryContent(object r, out IStreamContent sc)
    {
      lock (_items)
      {
        sc = _items.FirstOrDefault(e => e.SelectedRepository != null && Equals(e.SelectedRepository, r));
      }
      return sc != null;
    }

    public IEnumerable<IStreamContent> GetUndirectedContents() => Items;

    /// <summary>
    /// Pins the current content for the requestor and returns it; the requestor unpins it.
    /// </summary>
    public IStreamContent PinCurrent(object requestor)
    {
      var result = Current;
      result.Pin(requestor);
      return result;
    }

    public void SetSelectedRepository(object argument) => Current.SetSelectedRepository(argument);
    public byte[] CalculateDigest() => Current.CalculateDigest();
    public Stream GetContent() => Current.GetContent();

    public bool Pin(object requestor) => Items.First().Pin(requestor);
    public bool UnPin(object requestor) => Items.First().UnPin(requestor);

    private double GetScore(IStreamContent item) => item.SelectedRepository == null || Owner == null ? 0 : Owner.GetRepositoryScore(item.SelectedRepository);
  }
}
