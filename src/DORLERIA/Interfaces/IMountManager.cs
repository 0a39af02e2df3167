/*
 * Declares storage for mount table records: read with an optional query, register, delete by
 * collection URI, report hosts or results, and save; every call is asynchronous.
 */
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.FileSystems;
using System.Threading.Tasks;

namespace DORLERIA.Interfaces {
  public interface IMountManager {
    Task<MountTableRecord[]> ReadMountRecords(MountTableQuery query = null);
    Task Register(DORLERIA.Collections.Data.MountTableRecord record);
    Task Delete(string collectionuri);
    Task Report(ICollectionHost entry);
    Task Report(MountTableResult[] results);
    Task Save();
  }
}
