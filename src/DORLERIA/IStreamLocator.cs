using Common;
using Common.Segmentation;
using DORLERIA.Streams.Abstract;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Streams;
using System.Net.NetworkInformation;

namespace DORLERIA {
  // StreamLocator abstraction (2019-05-31)
  // NOTE NOTE NOTE NOTE: SharedStreamLocator (any most likely most of the other classes have the same characteristic) has the Database ID of this object as a member.  This Interface does not specify an ID for this item, but if stored in a database there must be a way to access the object from the database.  If this Interface has no reference to the database ID, then the database reference ID must be stored externally.  If this interface is embedded in a serialize object, the object holding the interface object must have reference to the database ID as this object will not have any such member.
  // Be VERY careful.

  // Stream Locator/Segment Map design
  // Instead of having a name reference to an object, the DataLocator
  // maps what segments are available and where via a SegmentMap
  // A stream need not be located at all (can be empty)
  // A repository can be null if the content is not available on any repository
  // This Locator incarnation is somewhat self confirming.  Objects with larger lengths read backwards will fail
  public interface IStreamLocator {
    /// <summary>
    /// The NOTE above applies here: this interface exposes no database ID, so whatever stores this
    /// object must keep that ID itself.
    /// </summary>
    public byte[] ContentKey { get; }
    long ContentLength { get; }
    byte[] EncodedData { get; }
    bool IsPersistent { get; }
    IRepositoryLocator Repository { get; }
    // optional, optimized coding -- bind this even if it is not being waited for (it could be the same object repeated)
    IEnumerable<IRepositoryLocator> Repositories { get; }
    StreamSegmentMap Segments { get; }
    string ToDebugString();

    /// <summary>
    /// Maps a byte range onto per-segment read instructions. An empty locator has no segments to
    /// return.
    /// </summary>
    IEnumerable<ReadInstruction<StreamSegment>> Read(long offset, long length);
  }
}
