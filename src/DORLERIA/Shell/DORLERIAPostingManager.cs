/*
 * Publishes, finds and recalls postings, which are manifests that comment on another publication.
 * SendPosting resolves the repositories and a signing actor, then builds a posting manifest. The
 * manifest refers to the target publication and is keyed by the SHA-256 of the target's
 * identifier; it is published and then saved locally when the builder allows it. ReadPostings
 * searches the repositories with that same SHA-256 as its anchor and turns cached search entries
 * of posting kind into results that carry workspace paths. RecallPosting queries where a manifest
 * was published and recalls it there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Stateful;
using Security.Context;
using DORLERIA.Manifest;
using DORLERIA.Interfaces;
using DORLERIA.Exceptions;
using DORLERIA.Changes;
using DORLERIA.Repositories;
using DORLERIA.Streams;
using DORLERIA.Messages.Data;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security;
using DORLERIA.Extensions;

namespace DORLERIA.Shell
{
    internal class DORLERIAPostingManager : StatefulObject, IPostingManager
    {
        /// <summary>
        /// Supplies the default actor, the optional publication manager and the manifest cache.
        /// </summary>
        public ICollectionManager Collections { get; }

        public DORLERIAPostingManager(ICollectionManager collections)
        {
            Collections = collections ??
                throw new ArgumentNullException(nameof(collections));
        }

        /// <summary>
        /// Constant false, so the traces in ReadPostings that are gated on it never log.
        /// </summary>
        bool Verbose => false;

        public async Task<PostingResult> SendPosting(IPublicationManifest manifest,
            ChangeSet cset, ISecurityContext actor = null, PostingParameters parameters = null,
            IEnumerable<string> additionalrepositories = null)
        {
            // Repositories are checked here before the actor is validated, so a missing repository
            // is reported together with the manifest's debug text.
            var repositories = GetRepositories(manifest, additionalrepositories);
            if (!repositories.Any())
            {
                Warning(true, "E5106-10: posting repository required:", manifest.ToDebugString());
                throw new RepositoryRequiredException("E5106-10: posting repository required.");
            }
            return await SendPosting(manifest.PublicationIdentifier, repositories, cset, actor, manifest.Participants, parameters);
        }

        /// <summary>
        /// The value of commenton becomes the CommentOn reference, and its hash becomes the keyword
        /// that ReadPostings later uses as its search anchor.
        /// </summary>
        public async Task<PostingResult> SendPosting(String commenton, IEnumerable<IRepositoryLocator> repositories,
            ChangeSet cset, ISecurityContext actor = null, IEnumerable<SharingParticipant> participants = null,
            PostingParameters parameters = null)
        {
            var result = new PostingResult();
            UniqueTimeSource.GetUniqueTime();
            parameters = parameters ?? new();
            actor = ValidateActor(actor);
            if (!repositories.Any())
            {
                throw new RepositoryRequiredException("E5106-11: posting repository required.");
            }
            // The result is null unless the change set holds a manifest.xml change with stream
            // content.
            var givenmanifest = ReadGivenManifest(cset);
            List<PublicationReference> refs = new();
            refs.Add(new PublicationReference() { PublicationIdentifier = commenton, Relation = "CommentOn" });
            var pubid = parameters.ContextPublicationIdentifier;
            // If the context identifier is null or equals commenton, only the CommentOn reference
            // is kept; otherwise a CommentContext reference is added as a second entry.
            if (pubid != null && pubid != commenton)
            {
                refs.Add(new PublicationReference() { PublicationIdentifier = pubid, Relation = "CommentContext" });
            }
            var builder = new DORLERIAManifestBuilder().WithRepositories(repositories).WithChangeSet(cset);
            builder.Author = actor;
            builder.Kind = ManifestKind.Posting;
            builder.DisplayName = parameters.DisplayName;
            // A new identifier is created for every call, so each call makes a new posting rather
            // than updating an earlier one.
            builder.PublicationIdentifier = PublicationOperations.CreatePublicationIdentifier(builder.Kind);
            builder.References = refs;
            builder.Sharing = new SharingGroup().WithParticipants(participants);
            // This keyword must match the anchor that ReadPostings computes from the commented
            // publication's identifier, or the posting cannot be found.
            builder.SetKeyword(commenton.ToSHA256());
            // This runs after the builder's own fields are set and copies only the listed text
            // properties that the given manifest actually has.
            CopyPropertiesFromGivenManifest(builder, givenmanifest);
            Trace(true,LogSeverity.highlight, "M4973-11: posting manager publish:", builder.ToDebugString());
            // The lookup's success flag is ignored, so Publish receives whatever fallback the
            // lookup produced, even when no publication manager is registered.
            Collections.TryGetService<IPublicationManager>(out var fallback);
            result.PublicationResults = await DORLERIAPublisher.Publish(
                source: builder,
                signer: actor, pubman: fallback);
            // The manifest is saved only after publishing, and a failed save only logs a warning;
            // the returned result does not show whether the save happened.
            if (builder.CanManifestBeSaved)
            {
                Trace(true, "M5107-14: DORLERIA posting capture to " + builder.WorkingDirectory.Quote() + ":", builder.ManifestToCapture.ToDebugString());
                builder.Save();
            }
            else
            {
                Warning(true, "W5107-13: posting manifest was not saved.");
            }
            return result;
        }

        void CopyPropertiesFromGivenManifest(DORLERIAManifestBuilder builder, IPublicationManifest givenmanifest)
        {
            // Only the property names in this array are carried over from a manifest.xml supplied
            // in the change set.
            string[] txprops = { "PostingPermissions" };
            if (givenmanifest != null)
            {
                foreach (var p in txprops)
                {
                    var v = givenmanifest.GetPropertyText(p);
                    if (v != null)
                    {
                        builder.SetPropertyText(p, v);
                    }
                }
            }
        }

        IPublicationManifest ReadGivenManifest(ChangeSet cset)
        {
            IPublicationManifest givenmanifest = null;
            var change = cset.ExtractChange("manifest.xml");
            if (change != null)
            {
                if (change.Content is IStreamContent istream)
                {
                    using (var stm = DORLERIAStreamFactory.OpenFile(istream))
                    {
                        givenmanifest = XmlManifestFactory.Read(stm);
                    }
                }
            }
            return givenmanifest;
        }

        public async Task<PostingResult[]> ReadPostings(IPublicationManifest manifest, ISecurityContext actor = null,
            IEnumerable<string> additionalrepositories = null)
        {
            var result = default(PostingResult[]);
            var repositories = GetRepositories(manifest, additionalrepositories);
            actor = ValidateActor(actor);
            var accessContext = new SimpleRepositoryAccessContext(actor);
            // Postings are keyed by this hash of the publication identifier, which matches the
            // keyword that SendPosting sets.
            var anchor = manifest.PublicationIdentifier.ToSHA256();
            Trace(Verbose, "M4973-03: posting search " + repositories.Count.ToString() +
                    " repositories for " + anchor.To20String() + "  ...");
            // Every manifest the search finds is mapped to its cache entry by content key, and all
            // lookups are awaited together, so entries has one element per found manifest.
            var entries = await Task.WhenAll((await new SearchTask(accessContext)
                .WithAnchor(anchor).WithRepositories(repositories).Start()).Manifests
                .Select(m => Collections.ManifestCache.GetSearchEntry(m.ContentKey)));
            // Each entry yields zero or one posting, so with 5 entries of which 2 are postings the
            // result has length 2.
            result = entries.SelectMany(ConvertToPostingResult).ToArray();
            Trace(Verbose, "M4973-03: posting search found " + entries.Length.ToString() +
                    " search results corresponding to " + result.Length.ToString() + " postings ...");
            return result;
        }

        public async Task<PostingResult> RecallPosting(IPublicationManifest manifest, ISecurityContext actor = null)
        {
            var result = new PostingResult();
            actor = ValidateActor(actor);
            // The manifest is paired with the validated actor as the source for both the query and
            // the recall.
            var queryresult = await DORLERIAPublisher.Query(new ManifestPublicationSource(manifest, actor));
            result.PublicationResults = await DORLERIAPublisher.Recall(queryresult, actor);
            return result;
        }

        /// <summary>
        /// A null actor falls back to the collection's default security context. The actor must
        /// hold a private key because it signs the published or recalled manifests; otherwise an
        /// ArgumentException is thrown.
        /// </summary>
        ISecurityContext ValidateActor(ISecurityContext actor)
        {
            actor = actor ?? Collections.DefaultSecurity;
            if (actor == null)
            {
                throw new ArgumentException("E5107-02: actor security-context required.");
            }
            if (!actor.HasPrivateKey)
            {
                throw new ArgumentException("E5107-03: actor private-key access required.");

            }
            return actor;
        }


        RepositoryLocatorList GetRepositories(IPublicationManifest manifest, IEnumerable<string> additionalrepositories = null)
        {
            var result = new RepositoryLocatorList(true);
            // Each repository name is resolved through RepositoryManager.Lookup, first the
            // manifest's own and then any extra names.
            result.AddRange(manifest.Repositories.Select(r => RepositoryManager.Lookup(r)));
            if (additionalrepositories != null)
            {
                result.AddRange(additionalrepositories.Select(r => RepositoryManager.Lookup(r)));
            }
            return result;
        }

        private IEnumerable<PostingResult> ConvertToPostingResult(IManifestEntry entry)
        {
            var m = entry.Manifest;
            // Entries without a manifest, or whose template is not Posting, yield nothing.
            if (m != null && m.Template == ManifestKind.Posting)
            {
                var result = new PostingResult();
                // The result records only the entry's path, rooted, as its workspace location.
                result.WorkspaceURI = entry.Path.ToRootedPath();
                yield return result;
            }
        }
    }
}
