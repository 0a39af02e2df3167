/*
 * Declares opening a read stream over encrypted content, given its digest.
 */
using Common;
using System.IO;

namespace DORLERIA.Interfaces {
  [ObjectFactory]
  public interface IEncryptedContentReadStream {
    Stream Open(Stream content, byte[] digest);
  }
}
