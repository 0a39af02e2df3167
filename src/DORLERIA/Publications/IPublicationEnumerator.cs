/*
 * Declares chunked reading of publication records; chunksize defaults to 0.
 */
using DORLERIA.Publications.Data;
using System.Threading.Tasks;

namespace DORLERIA.Publications {
  public interface IPublicationEnumerator {
    Task<PublicationRecord[]> ReadNext(int chunksize = 0);
  }
}
