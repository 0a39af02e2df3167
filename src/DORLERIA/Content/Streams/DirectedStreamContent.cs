using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DORLERIA.Streams;

namespace DORLERIA.Content.Streams
{
  /// <summary>
  /// Stream content as a namespace (its owner) holds it: the content it was given, and the copies
  /// of the same bytes registered for further repositories once transferred there. Current is the
  /// version whose repository the owner scores highest (the first one on a tie), and reading,
  /// digest and source go to it.
  /// </summary>
  public class DirectedStreamContent : StreamContentBase, IDirectedStreamContent
  {
    private readonly List<IStreamContent> _items;

    /// <summary>
    /// Directed content given as content is taken apart, so the new owner directs the same versions.
    /// </summary>
    public DirectedStreamContent(IDirectedStreamOwner owner, IStreamContent content)
    {
      Owner = owner;
      content = content ?? throw new ArgumentNullException(nameof(content));
      _items = content is IDirectedStreamContent directed ? directed.GetUndirectedContents().ToList() : new List<IStreamContent> { content };
    }

    public IDirectedStreamOwner Owner { get; }

    public bool IsOwner(object owner) => ReferenceEquals(Owner, owner);

    public IEnumerable<IStreamContent> Items
    {
      get { lock (_items) { return _items.ToList(); } }
    }

    public IStreamContent Current
    {
      get
      {
        var items = Items;
        return Owner == null ? items.First() : items.OrderByDescending(i => Owner.GetRepositoryScore(i.SelectedRepository)).First();
      }
    }

    public IPendingWrite PendingWrite { get; set; }

    public override byte[] OriginalDigest => Current.OriginalDigest;
    public override long? FileSize => Items.Select(i => i.FileSize).FirstOrDefault(s => s != null);
    public override string Source => Current.Source;
    public override bool IsAggregated => Current.IsAggregated;
    public override bool IsDynamic => Current.IsDynamic;
    public override object SelectedRepository => Current.SelectedRepository;

    public override void SetSelectedRepository(object argument) => Current.SetSelectedRepository(argument);

    public override byte[] CalculateDigest() => Current.CalculateDigest();

    public override Stream GetContent() => Current.GetContent();

    /// <summary>
    /// Pins the current version for the requestor and returns it.
    /// </summary>
    public IStreamContent PinCurrent(object requestor)
    {
      var current = Current;
      current.Pin(requestor);
      return current;
    }

    /// <summary>
    /// Adds the version held in a repository; it replaces an earlier one of the same repository.
    /// </summary>
    public void RegisterStaticContent(IStreamContent sc)
    {
      sc = sc ?? throw new ArgumentNullException(nameof(sc));
      lock (_items)
      {
        var given = _items[0];
        _items.RemoveAll(i => i != given && Equals(i.SelectedRepository, sc.SelectedRepository));
        _items.Add(sc);
      }
    }

    public bool HasRepository(object r) => Items.Any(i => Equals(i.SelectedRepository, r));

    public bool TryGetRepositoryContent(object r, out IStreamContent sc)
    {
      sc = Items.FirstOrDefault(i => Equals(i.SelectedRepository, r));
      return sc != null;
    }

    public IEnumerable<IStreamContent> GetUndirectedContents() => Items;

    public override string ToString() => GetType().Name + "(" + ID + ", " + Items.Count() + ")";
  }
}
