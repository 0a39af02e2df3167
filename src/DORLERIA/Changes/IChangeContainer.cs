using Common;
using DORLERIA.Namespaces;
using DORLERIA.Repositories;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using DORLERIA.Publications;

namespace DORLERIA.Changes {
  /// <summary>
  /// The numeric values are explicit, so they can be persisted and compared; none is 0 and
  /// therefore the default.
  /// </summary>
  public enum ChangeDisposition : int {
    none = 0,
    unmodified = 1,
    modified = 2,
    added = 3,
    history = 4,
    deleted = 5,
  }

  public delegate bool ChangeSetFilter(ChangeSetFilterArgs args);
  public delegate void ChangeSetFilterHandler(object sender, ChangeSetFilterArgs e);

  // a container of Changes.  This is the basic substrate of nearly all exchanges.  Changes occurs at the Path level (inserted, modified, deleted entries at the directory/file/attribute level)
  // This always has an ordered list of changes (and sometimes they are duplicated or in some specific order).  The changeset also serves as the basis for logging and queing namespace operations.
  // It exposes a serializable interface that can be computed to provide a Strong Entity Digest (SED) over the object.
  public interface IChangeContainer {
    DateTime? ChangeTime { get; }
    IEnumerable<string> BindingSource { get; set; }
    /// <summary>
    /// Order is significant and elements may repeat, so a consumer should not dedupe or sort them.
    /// </summary>
    IEnumerable<Change> Elements { get;  }
    void AddElement(Change c);
    /// <summary>
    /// The depth argument limits how far the clone goes into the element tree.
    /// </summary>
    IEnumerable<Change> CloneElements(int depth);
  }
}
