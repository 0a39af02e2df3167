/*
 * Declares sending, reading and recalling postings against a publication manifest. Only a send
 * carries a ChangeSet. The actor, parameters and extra repositories all default to null, so
 * callers may leave them out.
 */
using DORLERIA.Messages.Data;
using DORLERIA.Publications;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Changes;
using DORLERIA.Publications.Data;
using Security.Context;

namespace DORLERIA.Interfaces {
  public interface IPostingManager {
    Task<PostingResult> SendPosting(IPublicationManifest manifest, ChangeSet cset, ISecurityContext actor = null, PostingParameters parameters = null, IEnumerable<string> additionalrepositories = null);
    Task<PostingResult[]> ReadPostings(IPublicationManifest manifest, ISecurityContext actor = null, IEnumerable<string> additionalrepositories = null);
    Task<PostingResult> RecallPosting(IPublicationManifest manifest, ISecurityContext actor = null);
  }
}
