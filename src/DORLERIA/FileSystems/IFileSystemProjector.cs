/*
 * Declares a file-system style view over one collection, with path-string operations to create
 * directories, list files, read stats as a Change, delete, and open a Stream, plus the collection
 * name, URI, default repository and the INamespaceIO beneath it.
 */
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Namespaces;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using Security.Context;
using DORLERIA.Collections.Data;
using System.Collections.Generic;
using System.Security.Cryptography;
using DORLERIA.Interfaces;
using DORLERIA.Content;
using DORLERIA.Replication;

namespace DORLERIA.FileSystems {
  public interface IFileSystemProjector {
    string CollectionName { get; }
    IRepositoryLocator DefaultRepository { get; }
    INamespaceIO IO { get; }
    string URI { get; }
    void CreateDirectory(string pathspec);
    IEnumerable<string> GetFiles(string pathspec);
    Change Stats(string pathspec);
    void Delete(string pathspec);
    /// <summary>
    /// With no arguments the defaults are OpenOrCreate and ReadWrite, so a missing path may be
    /// created instead of failing.
    /// </summary>
    System.IO.Stream OpenFile(string pathspec, System.IO.FileMode mode = System.IO.FileMode.OpenOrCreate, System.IO.FileAccess access = System.IO.FileAccess.ReadWrite);
  }
}
