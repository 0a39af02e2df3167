/*
 * Publishes, queries and recalls (detaches) publications across a source's repositories, and
 * reports the outcome to an optional publication manager. Publish resolves the acting identity,
 * optionally applies collection security, and records what already exists. It then publishes to
 * each repository in turn and detaches what the new results supersede. After that it can publish
 * an invitation message to each participant through a nested Publish, and send channel advice for
 * message manifests. Query and Recall share the search-then-filter step: search hits are kept only
 * when the actor signed them and their cached publication key matches the hashed identifier.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Configuration;
using DORLERIA.Configuration;
using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Extensions;
using DORLERIA.Changes;
using DORLERIA.Manifest;
using DORLERIA.Messages;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Streams;
using DORLERIA.Validation;
using Security.Context;

namespace DORLERIA.Shell
{
    public static class DORLERIAPublisher
    {
        /// <summary>
        /// Collects the results of one Publish call; Attached grows as each repository finishes,
        /// Detached is assigned once after supersession, and notifications are added last.
        /// </summary>
        private class PublishContext
        {
            public PublicationResultCollection Detached { get; set; }
            public PublicationResultCollection Attached { get; private set; }
            /// <summary>
            /// Built on first read and cached, so anything added after that read is not included;
            /// Publish reads it only in CapturePublication and at its return, after every addition.
            /// </summary>
            public PublicationResultCollection Result => _result.Value;
            public IEnumerable<PublicationResult> ItemsPublished => Attached.Results;
            private readonly Lazy<PublicationResultCollection> _result;
            private List<AnnouncementResult> _notifications;

            public PublishContext()
            {
                // Deferred so that Detached and the notifications, which are set after
                // construction, are included in the combined result.
                _result = new Lazy<PublicationResultCollection>(ValidateResult);
                Attached = new PublicationResultCollection
                {
                    Results = new List<PublicationResult>()
                };
            }

            private PublicationResultCollection ValidateResult()
            {
                // Either side may be null; detached results come first in the combined list,
                // followed by the attached ones.
                var detached = Detached?.Results ?? Enumerable.Empty<PublicationResult>();
                var attached = Attached?.Results ?? Enumerable.Empty<PublicationResult>();
                return new PublicationResultCollection
                {
                    Results = detached.Concat(attached).ToList(),
                    Notifications = _notifications?.ToList()
                };
            }

            /// <summary>
            /// Recreates Attached with an empty list if it was ever set to null, so appending never
            /// fails on a missing collection.
            /// </summary>
            public void AddPublished(PublicationResult presult)
            {
                (Attached ??= new PublicationResultCollection
                {
                    Results = new List<PublicationResult>()
                }).Results.Add(presult);
            }

            public void AddNotifications(IEnumerable<AnnouncementResult> prcol)
            {
                _notifications = _notifications ?? new List<AnnouncementResult>();
                _notifications.AddRange(prcol);
            }
        }

        // trace helpers
        private static bool ShowActions => ClassTrace.IsTraceEnabled(typeof(DORLERIAPublisherActionsTraceFlag));
        private static bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(DORLERIAPublisherWarningsTraceFlag));
        private static bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAPublisherVerboseTraceFlag));
        /// <summary>
        /// Read through the trace-flag mechanism but changes behaviour: when set, invalid channels
        /// are warned about and dropped instead of failing SendToChannels.
        /// </summary>
        private static bool IgnoreInvalidChannels => ClassTrace.IsTraceEnabled(typeof(DORLERIAPublisherIgnoreInvalidChannelsTraceFlag));

        /// <summary>
        /// Writes a debug log entry only when the flag is on, with the class name left-aligned and
        /// padded to 30 characters in the header.
        /// </summary>
        private static void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug()
                    .WithHeader("[{0,-30}] {1}", nameof(DORLERIAPublisher), message)
                    .WithData(data)
                    .Submit();
            }
        }

        private static void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(LogSeverity.warning)
                    .WithHeader("[{0,-30}] {1}", nameof(DORLERIAPublisher), message)
                    .WithData(data)
                    .Submit();
            }
        }

        // Public API

        public static async Task<PublicationResultCollection> Query(IPublicationManifest manifest,
            ISecurityContext actor = null)
        {
            // Wraps the manifest in a ManifestPublicationSource and delegates to the source-based
            // Query with no certificate resolver.
            var result = new PublicationResultCollection();
            var source = new ManifestPublicationSource(manifest, actor);
            result.Results = (await Query(source, null, actor)).ToList();
            return result;
        }

        /// <summary>
        /// Query for DORLERIA publication(s). Relevant search parameters are:
        /// publication-identifier: the publication identifier, required
        /// repositories{}: the repository locator(s), required
        /// content_type, the DORLERIA content-type, optional
        /// anchors[], publication anchors, optional
        /// </summary>
        public static async Task<PublicationResult[]> Query(
            this IPublicationSource source, ICertificateResolver resolver = null, ISecurityContext actor = null)
        {
            // The identifier is checked before the actor, because the later hash comparison in
            // MatchPublication needs it.
            if (source.PublicationIdentifier == null)
            {
                throw new ArgumentException("E4522-17: publication-identifier required.");
            }

            // With no explicit actor, the source's Author is used; if both are null an
            // ArgumentException is thrown.
            actor = ValidateSecurity(source, actor);
            return await Query(source.PublicationIdentifier, actor, source.Repositories, source.ContentType, source.Anchors);
        }

        public static async Task<PublicationResult[]> Query(
            string pubid, ISecurityContext actor, IEnumerable<IRepositoryLocator> repositories, string contenttype, IEnumerable<byte[]> anchors)
        {
            var repocontext = ValidateRepositoryAccessContext(actor);

            var task = new SearchTask(repocontext)
                .WithContentType(contenttype)
                .WithRepositories(repositories)
                .WithAnchors(anchors);

            var results = await task.Start();
            if (results.Publications.Any())
            {
                // The identifier is hashed with ToSHA256 and compared with each hit's cached
                // publication key. Only hits signed by the actor and carrying that key survive.
                var pubkey = pubid.ToSHA256();
                results.Publications = results.Publications.Where(p => MatchPublication(pubkey, p, actor)).ToArray();
            }

            return results.ConvertSearchResult().ToArray();
        }

        public static async Task<PublicationResultCollection> Recall(
            this IPublicationSource source, ICertificateResolver resolver = null, bool enablesearch = true)
        {
            // Recall takes its identity only from source.Author, since no actor parameter is
            // offered.
            var security = ValidateSecurity(source);

            PublicationSearchResult result;
            var repocontext = ValidateRepositoryAccessContext(security);
            // Publications already listed on the source are always detached, even when searching
            // is turned off.
            var tobedetached = source.Publications.ToList() as IEnumerable<PublicationResult>;
            if (enablesearch)
            {
                var task = new SearchTask(repocontext)
                    .WithRepositories(source.Repositories)
                    .WithAnchors(source.Anchors);

                result = await task.Start();
                if (result.Publications.Any())
                {
                    var pubkey = source.PublicationIdentifier.ToSHA256();
                    result.Publications = result.Publications.Where(p => MatchPublication(pubkey, p, security)).ToArray();
                }

                // Checked again because filtering by MatchPublication can empty a non-empty search
                // result.
                if (result.Publications.Any())
                {
                    // The concatenation is lazy, so the Count and ToDebugString calls on the next
                    // line each enumerate the search conversion again.
                    tobedetached = tobedetached.Concat(result.ConvertSearchResult());
                    Trace(ShowActions, $"M4513-04: conceal found {tobedetached.Count()} attachments(s) to detach ...", tobedetached.ToDebugString());
                }
            }

            return await Recall(tobedetached, security);
        }

        public static async Task<PublicationResultCollection> Recall(IEnumerable<PublicationResult> tobedetached, ISecurityContext security)
        {
            PublicationResultCollection result;
            // With nothing to detach, no DetachTask runs and an empty collection is returned.
            if (tobedetached.Any())
            {
                result = await new DetachTask(security)
                    .WithPublications(tobedetached)
                    .Start();
                Trace(ShowActions, $"M4513-03: recall detached {result.Results.Count} publication(s):", result.ToDebugString());
            }
            else
            {
                Trace(ShowActions, $"M4513-14: recall has not found anything to DETACH.");
                result = new PublicationResultCollection();
            }

            return result;
        }

        public static async Task<PublicationResultCollection> Publish(this IPublicationSource source, ICertificateResolver resolver = null,
            IManifestCache cache = null, ISecurityContext signer = null, IPublicationManager pubman = null)
        {
            var context = new PublishContext();
            // Holds the locator of the last repository's publish task, because each loop pass
            // overwrites it; SendToChannels reroutes it to all repositories later.
            IStreamLocator pcsetlocator = null;

            // The signer, when given, is both the acting identity and the attachment signer;
            // otherwise the Author acts and no explicit attachment signer is set.
            var actor = ValidateSecurity(source, signer);
            var changeset = source.ChangeSet;

            if (source.HasCollectionSecurity)
            {
                // Runs before existing publications are queried and before anything is published,
                // so the sharing group's security is in place first.
                await ApplyCollectionSecurity(source, resolver, cache);
            }

            // Snapshot of what existed before this publish: search hits plus the source's own
            // listed publications, used below to find what the new results supersede.
            var existing = await QueryExistingPublications(source, actor);
            Trace(ShowActions, $"M4516-02: publishing to {source.Repositories.Count()} repositories ...", changeset.ToDebugString()
                , source.Repositories.Select(r => r.Location).ToSeparatorList("\n")
                , source.AccessControl?.ToDebugString()
                , source.PublicationIdentifier);

            // Repositories are published one after another, each awaited before the next starts.
            foreach (var repo in source.Repositories)
            {
                var ptask = new PublishTask(changeset, repo, actor, source.ContentType)
                    .WithPublicationIdentifier(source.PublicationIdentifier)
                    .WithAccessControl(source.AccessControl)
                    .WithAttachmentSigner(signer)
                    .WithAnchors(source.Anchors);

                var presult = await ptask.Start();
                pcsetlocator = ptask.ChangeSetLocator;
                context.AddPublished(presult);
            }

            // Compares the pre-publish snapshot with the results just attached; only superseded
            // entries are detached.
            var tobedetached = existing.GetSuperseeded(context.ItemsPublished).ToArray();
            Trace(ShowActions, $"M4514-10: found {tobedetached.Length} publication(s) to detach.");
            // Unlike Recall, the DetachTask is started even when the array is empty.
            context.Detached = await new DetachTask(actor)
                .WithPublications(tobedetached)
                .Start();

            // Reported with a null participant; SendNotification reports each invitation under its
            // participant instead.
            source.ReportPublication(context.Attached, null);

            Trace(Verbose, $"M4532-14: publish {source.Kind} as {actor.UserName}:", source.ManifestToPublish.ToDebugString(), changeset.ToDebugString());

            if (source.ParticipantNotificationRequired)
            {
                context.AddNotifications(await SendSharingNotifications(source, resolver, pubman));
            }

            if (source.Kind == ManifestKind.Message)
            {
                // Channel advice goes only to message manifests, which includes every invitation
                // built by CreateNotification.
                await SendToChannels(source, actor, resolver, pcsetlocator);
            }

            if (pubman != null)
            {
                await CapturePublication(pubman, source, context.Result);
            }
            else
            {
                Warning(ShowWarnings, $"W5104-09: DORLERIA publication {source.PublicationIdentifier.Quote()} manager was NOT informed.");
            }

            // The combined result is built at its first read (here or in CapturePublication),
            // after all repositories, detachments and notifications are recorded.
            return context.Result;

        }

        /// <summary>
        /// Builds a message manifest addressed to one participant. It carries the same description,
        /// author, collection and repositories, the publications GetNotifications gives for that
        /// participant, and the source template's name. The builder itself is returned and
        /// published as the notification source.
        /// </summary>
        private static IPublicationSource CreateNotification(IPublicationSource source, SharingParticipant sp)
        {
            var manbuilder = new DORLERIAManifestBuilder
            {
                Description = source.Description,
                Kind = ManifestKind.Message,
                Author = source.Author,
                MessageIntent = ImplyMessageIntent(source.Kind, sp.Role),
            };

            // Since ImplyMessageIntent always returns a value, the display name is the source's
            // own or else that intent.
            manbuilder.DisplayName = source.DisplayName ?? manbuilder.MessageIntent ?? "Notification";

            manbuilder.Sharing = new SharingGroup()
                .WithParticipant(sp);

            manbuilder.WithCollectionURI(source.CollectionURI);
            manbuilder.WithRepositories(source.Repositories);

            var cplist = source.GetNotifications(sp).ToArray();
            manbuilder.SetPublications(cplist);
            manbuilder.SetPropertyText("CollectionTemplate", source.ManifestToPublish.Template.ToString());
            return manbuilder;
        }

        /// <summary>
        /// Participant is notified with a sharing invitation message.
        /// </summary>
        private static string ImplyMessageIntent(ManifestKind kind, SharingRole role)
        {
            // Neither argument affects the result; every participant receives the same intent.
            return "SharingInvitation";
        }

        private static async Task<AnnouncementResult> SendNotification(IPublicationSource source, SharingParticipant sp, ICertificateResolver resolver, IPublicationManager pubman)
        {
            var notification = CreateNotification(source, sp);

            Trace(ShowActions, $"M4531-09: notification to {sp.UserName.Quote()} ...");

            // Nested Publish with no cache and no signer, so the notification's Author acts. As
            // its kind is Message, that run also sends channel advice to the participant.
            var result = await notification.Publish(resolver, null, null, pubman);

            var presult = new AnnouncementResult
            {
                PublicationIdentifier = notification.PublicationIdentifier,
                Results = result.Results,
            };

            // The source is told about the invitation's results together with the participant they
            // were sent to.
            source.ReportPublication(result, sp);

            return presult;
        }

        static async Task<AnnouncementResult[]> SendSharingNotifications(
            IPublicationSource source, ICertificateResolver resolver, IPublicationManager pubman)
        {
            // Built-in group names are skipped. The remaining invitations are started together by
            // Task.WhenAll, which faults if any one of them fails.
            var tasks = source.Sharing.Participants.Where(ShoudNotifyParticipant)
                .Select(p => SendNotification(source, p, resolver, pubman));

            return await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Returns false only for built-in group names, which are not individual recipients.
        /// </summary>
        private static bool ShoudNotifyParticipant(SharingParticipant participant)
        {
            if (UserNameValidator.IsBuiltInGroupName(participant.UserName))
            {
                return false;
            }

            return true;
        }

        private static async Task SendToChannels(
            IPublicationSource source, ISecurityContext actor, ICertificateResolver resolver, IStreamLocator pcsetlocator)
        {
            // Unlike invitations, channel parameters are looked up for every participant, built-in
            // groups included, and all lookups run concurrently.
            var tasks = source.Sharing.Participants.Select(
                sp => ChannelManager.GetChannelParameters(sp.UserName, resolver, null));

            var cplist = await Task.WhenAll(tasks);
            // Either throws for invalid channels or drops them, depending on
            // IgnoreInvalidChannels.
            cplist = CheckChannelParameters(cplist).ToArray();

            Trace(Verbose, $"R4993-26: send advice to {cplist.Length} channel(s) ...", cplist.ToDebugString());

            var cysource = new CryptogramSource();
            var secrepos = source.Repositories;
            // One protection is created for the actor and shared by all channels. The first
            // repository is pushed alone and the rest concurrently; First throws if the source
            // lists no repositories.
            var pp = DORLERIASecurityOperations.CreatePublicationProtection(actor);
            await pp.AddParticipants(cplist.Select(cp => cp.Security).ToArray());
            cysource.ContentKey = await pp.Push(secrepos.First());
            await Task.WhenAll(secrepos.Skip(1).Select(r => pp.Push(r)));

            // The change-set locator from the last publish task is pointed at every repository of
            // the source before being handed to each channel.
            var routedlocator = pcsetlocator.WithRepositories(source.Repositories);
            // All channels are advised concurrently; a ChannelAdviceException from any one
            // surfaces through Task.WhenAll.
            await Task.WhenAll(cplist.Select(cp => SendToChannel(source, actor, resolver, cp, routedlocator, pp)));
        }

        private static IEnumerable<ChannelParameters> CheckChannelParameters(IEnumerable<ChannelParameters> cplist)
        {
            // Stays null until a channel fails, so a null value after the loop means every channel
            // passed.
            List<Exception> messages = null;
            var approved = new List<ChannelParameters>();
            foreach (var cp in cplist)
            {
                // A fresh list per channel keeps each channel's errors separate in its warning or
                // exception.
                var cpm = new List<Exception>();
                if (CheckChannelParameters(cp, ref cpm))
                {
                    approved.Add(cp);
                }
                else
                {
                    if (IgnoreInvalidChannels)
                    {
                        // Logged regardless of the warning flag, so each dropped channel is
                        // visible.
                        Warning(true, $"W5030-14: channel {cp.Security?.UserName.Quote()} parameters validation failed, ignored.", cpm.Cast<object>().ToArray());
                    }
                    else
                    {
                        messages = messages ?? new List<Exception>();
                        messages.Add(new ChannelValidationException($"E5030-14: channel {cp.Security?.UserName.Quote()} parameters validation failed.", cpm.CombineToOne()));
                    }
                }
            }

            if (messages != null)
            {
                // Thrown only after every channel is checked, so one exception reports all invalid
                // channels.
                throw new AggregateException("E5030-15: channel parameters validation failed.", messages.CombineToOne());
            }

            return approved;
        }

        /// <summary>
        /// Both checks always run, so every problem is collected. Example: a channel with no
        /// repositories and null Security yields two exceptions and false.
        /// </summary>
        private static bool CheckChannelParameters(ChannelParameters cp, ref List<Exception> messages)
        {
            var result = true;

            if (!cp.Repositories.Any())
            {
                messages.Add(new RepositoryMissingException("E5030-12: repository specification required."));
                result = false;
            }

            if ((cp.Security) == null)
            {
                messages.Add(new RepositoryMissingException("E5030-13: security unavailable."));
                result = false;
            }

            return result;
        }

        private static async Task SendToChannel(IPublicationSource source, ISecurityContext actor,
            ICertificateResolver resolver, ChannelParameters cp, IStreamLocator locator, IPublicationProtection pp)
        {
            // Read outside the try block; CheckChannelParameters has already removed channels
            // whose Security is null.
            var username = cp.Security.UserName;
            try
            {
                Trace(Verbose, "M4999-03: user " + $"{username.Quote()} publication {source.PublicationIdentifier.Quote()} channel advice:",
                    new
                    {
                        cp,
                        KeyId = pp.KeyIdentifier
                    }.ToDebugString());

                var task = new ChannelNotifyTask(cp, actor, locator, pp)
                {
                    PublicationIdentifier = source.PublicationIdentifier
                };

                var presult = await task.Start();

                Trace(Verbose, $"M5001-07: user {username.Quote()} advice submitted.",
                    new
                    {
                        cp,
                        KeyId = pp.KeyIdentifier,
                        result = presult
                    }.ToDebugString());
            }
            catch (Exception x)
            {
                // The log entry appears only under the verbose flag, but the failure is always
                // rethrown wrapped with the user name.
                Warning(Verbose, $"E5030-01: user {username.Quote()} advice failed:", x);

                throw new ChannelAdviceException(
                    $"E5030-01: user {username.Quote()} advice submission failed.", x);
            }
        }

        /// <summary>
        /// Sends three kinds of reports to the manager: one for this publication with its
        /// references, one for its collection when the template parses, and one per announcement
        /// sent.
        /// </summary>
        private static async Task CapturePublication(IPublicationManager pubman, IPublicationSource source, PublicationResultCollection result)
        {
            var pubid = source.PublicationIdentifier;
            // Without a valid identifier nothing is reported, not even the announcements.
            if (!PublicationOperations.IsValidPublicationIdentifier(pubid))
            {
                Warning(true, "W5106-04: publication-identifier missing, not capturing.", source.ManifestToPublish.ToDebugString());
                return;
            }

            var colluri = source.CollectionURI;
            var announcements = result.Notifications ?? Enumerable.Empty<AnnouncementResult>();

            // Starts the references with an AnnouncedBy entry for each invitation, then the
            // collection and the source's own references are appended.
            var prp = new PublicationReportParameters
            {
                Actor = source.Author?.UserName,
                PublicationResults = result.Results,
                Timestamp = source.PublicationDate,
                ManifestKind = source.Kind,
                DisplayName = source.DisplayName,
                Description = source.Description,
                References = announcements.Select(a => new PublicationReference() { PublicationIdentifier = a.PublicationIdentifier, Relation = "AnnouncedBy" }).ToList()
            };

            if (colluri != null)
            {
                prp.References.Add(new PublicationReference() { PublicationIdentifier = colluri, Relation = "CollectionPublished" });
            }

            if (source.References != null)
            {
                prp.References.AddRange(source.References);
            }

            await pubman.Report(pubid, PublicationEventKind.Published, prp);

            // The collection is reported only when CollectionTemplate parses as a ManifestKind
            // name, which Enum.TryParse matches case-sensitively; "Message" gives
            // ManifestKind.Message.
            if (colluri != null && Enum.TryParse(source.CollectionTemplate, out ManifestKind kind))
            {
                prp = new PublicationReportParameters
                {
                    Actor = source.Author?.UserName,
                    Timestamp = source.PublicationDate,
                    ManifestKind = kind,
                    DisplayName = source.DisplayName,
                    Description = source.Description,
                    References = new List<PublicationReference>()
                    {
                        new PublicationReference()
                        {
                            PublicationIdentifier = pubid,
                            Relation = "PublishedBy"
                        }
                    }
                };

                await pubman.Report(colluri, PublicationEventKind.Published, prp);
            }

            // Each invitation is reported under its own identifier as an Announcement, pointing
            // back to this publication.
            foreach (var n in announcements)
            {
                prp = new PublicationReportParameters
                {
                    Actor = source.Author?.UserName,
                    PublicationResults = n.Results,
                    ManifestKind = ManifestKind.Message,
                    Timestamp = source.PublicationDate,
                    References = new List<PublicationReference>()
                    {
                        new PublicationReference()
                        {
                            PublicationIdentifier = pubid,
                            Relation = "Announcing"
                        }
                    }
                };

                await pubman.Report(n.PublicationIdentifier, PublicationEventKind.Announcement, prp);
            }
        }

        private static async Task ApplyCollectionSecurity(IPublicationSource source, ICertificateResolver resolver,
            IManifestCache cache)
        {
            // Repeats the HasCollectionSecurity check and also requires a concrete SharingGroup;
            // other sharing types are left unchanged.
            if (source.HasCollectionSecurity && source.Sharing is SharingGroup sharing)
            {
                var mapper = new GroupSecurityMapper
                {
                    Actor = source.Author,
                    CollectionURI = source.ManifestToPublish.CollectionURI,
                    ManifestCache = cache,
                    Resolver = resolver,
                    Repository = source.Repositories.First()
                };
                Trace(Verbose, $"M4538-10: collection {mapper.CollectionURI} apply security:", new {mapper.CollectionURI, Creator = source.Author.UserName}.ToDebugString(), sharing.ToDebugString());
                await mapper.Apply(sharing);
            }
        }

        private static async Task<PublicationResult[]> QueryExistingPublications(IPublicationSource source, ISecurityContext actor = null)
        {
            // Searches with the source's identifier, repositories and anchors, then appends the
            // source's listed publications to the hits.
            var existing = await source.Query(null, actor);

            return existing.ToArray().Concat(source.Publications).ToArray();
        }

        /// <summary>
        /// False when the record has no signatures, none by the actor's user name, no cache entry
        /// or no key. Otherwise true only when the key equals the hashed identifier byte for byte.
        /// </summary>
        static bool MatchPublication(byte[] pubkey, PublicationRecord p, ISecurityContext security)
        {
            var result = false;
            if (p.Signatures?.Any(s => s.UserName == security.UserName) == true)
            {
                var entry = PublicationCache.Lookup(p);
                var key = entry?.Header.PublicationKey;

                if (key != null)
                {
                    result = ByteArrayComparer.CompareS(pubkey, key) == 0;
                }
            }

            return result;
        }

        private static IRepositoryAccessContext ValidateRepositoryAccessContext(ISecurityContext security)
        {
            // Wraps the identity without any check; the name notwithstanding, nothing is
            // validated.
            return new SimpleRepositoryAccessContext(security);
        }

        private static ISecurityContext ValidateSecurity(IPublicationSource source, ISecurityContext security = null)
        {
            // Priority is the explicit context, then the source's Author; with neither, an
            // ArgumentException is thrown.
            return security ?? source.Author ?? throw new ArgumentException("E4513-15: security required.");
        }
    }
}
