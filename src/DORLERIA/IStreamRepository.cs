using DORLERIA.Content;
using Common;
using Common.Segmentation;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using Microsoft.VisualBasic;
using System.IO;
using System.Linq;
using static System.Runtime.InteropServices.JavaScript.JSType;
using DORLERIA.Repositories;

namespace DORLERIA {
  // This is the CORE repository streaming interface
  // It does not depend on any features from anything outside DORLERIA
  public interface IStreamRepository : IRepository {
    /// <summary>
    /// Content is addressed by digest. Head only checks for existence, and Put returns the digest
    /// under which the stream was stored.
    /// </summary>
    bool Head(byte[] digest, object parameter = null);
    Stream Get(byte[] digest, object parameter = null);
    byte[] Put(Stream stream, object parameter = null);
  }
}
