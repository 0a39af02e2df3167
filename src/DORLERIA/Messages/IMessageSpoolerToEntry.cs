/*
 * Declares internal spooler operations over a MessageChannelEntry: a certificate resolver,
 * applying a search result to get messages, queuing events, and marking an entry modified.
 */
using DORLERIA.Publications.Data;
using DORLERIA.Security;
using Common;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DORLERIA.Messages {
  internal interface IMessageSpoolerToEntry {
    ICertificateResolver Resolver { get; }
    Task<MessageResult[]> ApplySearchResult(MessageChannelEntry entry, PublicationSearchResult result);
    void QueueEvent(WaitableEvent e);
    void SetModified(MessageChannelEntry entry);
  }
}
