/*
 * Declares reporting publication events by id, searching publication status, and saving, all
 * asynchronously.
 */
using DORLERIA.Publications.Data;
using System.Threading.Tasks;

namespace DORLERIA.Publications {
  public interface IPublicationManager {
    Task Report(string pubid, PublicationEventKind eventid, PublicationReportParameters p = null);
    Task<PublicationStatusResult> Search(PublicationSearchParameters q);
    Task Save();
  }
}
