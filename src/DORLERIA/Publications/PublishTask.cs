/*
 * Publishes a change set to a repository as an asynchronous task. The fluent With methods
 * configure anchors, access entries, signer, identifier and index before Begin is called. Begin
 * runs Work and hands any failure to SetComplete. Work persists the change set locally and
 * serializes it to a locator, then collects the stream keys of all contained content plus the
 * serialized set. It uploads the keys the repository returns from Head, then writes a manifest
 * header with the ACL and anchors through the publication service and keeps the service's result
 * together with the persisted change set.
 */
using Common;
using DORLERIA;
using DORLERIA.Converters;
using DORLERIA.Repositories;
using DORLERIA.Publications.Abstract;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories.Data;
using DORLERIA.Replication;
using DORLERIA.Streams;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO;
using Security.Interfaces;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Security.Context;
using DORLERIA.Changes;

using System;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;

using System.Linq;

namespace DORLERIA.Publications
{
    public class PublishTask : PublisherTask<PublicationResult>
    {
        /// <summary>
        /// Each access call stores the ACL returned by WithEntry or Merge, so entries accumulate
        /// across calls.
        /// </summary>
        private PublicationACL _acl;

        public PublicationACL AccessControl
        {
            get { return _acl; }
        }

        public ISecurityContext AttachmentSigner
        {
            get; set;
        }

        public ChangeSet ChangeSet
        {
            get;
        }

        public IStreamLocator ChangeSetLocator
        {
            get; private set;
        }

        public string ContentIndex
        {
            get; private set;
        }

        public string ContentTypeAttachment
        {
            get;
        }

        public string DisplayName
        {
            get;
            set;
        }

        public string PublicationIdentifier
        {
            get;
            private set;
        }

        protected byte[][] ToBeReplaced
        {
            get; private set;
        }

        public PublishTask(ChangeSet cset, IRepositoryLocator repository, ISecurityContext security, string contenttype)
            : base(security, repository)
        {
            // A null change set is rejected immediately rather than at Begin.
            ChangeSet = cset ?? throw new System.ArgumentNullException(nameof(cset));
            ContentTypeAttachment = contenttype;

            _acl = new PublicationACL();
        }

        public PublishTask WithAnchor(byte[] anchor)
        {
            AddAnchor(anchor);
            return this;
        }

        public PublishTask WithAnchors(IEnumerable<byte[]> anchors)
        {
            AddAnchors(anchors);
            return this;
        }

        public PublishTask WithAccess(string userorgroupname, string permission = null)
        {
            // Read is the default when no permission text is given.
            PublicationPermission p = PublicationPermission.read;

            // Parsing is case-sensitive, so "read" is accepted and unknown text throws E4381-14
            // without changing the ACL.
            if (permission != null && !System.Enum.TryParse<PublicationPermission>(permission, out p))
            {
                throw new System.ArgumentException("E4381-14: access permission " + StringExtensions.Quote(permission, QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
            }

            _acl = _acl.WithEntry(userorgroupname, p);

            return this;
        }

        public PublishTask WithAccessControl(PublicationACL acl)
        {
            _acl = _acl.Merge(acl);
            return this;
        }

        public PublishTask WithAccessControl(string username, PublicationPermission permission)
        {
            _acl = _acl.WithEntry(username, permission);
            return this;
        }

        public PublishTask WithAttachmentSigner(ISecurityContext signer)
        {
            this.AttachmentSigner = signer;
            return this;
        }


        public PublishTask WithSignature()
        {
            return this;
        }

        public PublishTask WithPublicationIdentifier(string pid)
        {
            PublicationIdentifier = pid;
            return this;
        }

        public PublishTask WithToBeReplaced(IEnumerable<byte[]> contentkeys)
        {
            // Passing null resets the stored keys to null.
            ToBeReplaced = contentkeys?.ToArray();
            return this;
        }

        public PublishTask WithContextIndex(string argument)
        {
            ContentIndex = argument;
            return this;
        }

        // Async
        public override void Begin()
        {
            // Returns at once; the continuation passes null on success and the task's
            // AggregateException on failure.
            Work().ContinueWith(t =>
            {
                this.SetComplete(t.Exception);
            });
        }

        private async Task Work()
        {
            Check(ContentTypeAttachment != null, "E4381-15: content-type required.");

            IPublicationService publisher;
            // Both services come from the same repository locator and use the task's security
            // context.
            this.Repository.GetRepositoryService(out publisher, this.Security);

            IStreamRepositoryAsync repository;
            this.Repository.GetRepositoryService(out repository, this.Security);

            // normalize the content (we may or may not know which of these are already anchored to a publication)
            ChangeSet pcset = await this.ChangeSet.PersistChangeSetToLocalCache();

            // serialize the content block
            IStreamLocator pcsetlocator = await PublicationFactory.SerializeChangeSetToLocator(pcset);
            // Set before any upload, so the locator stays available even if a later step fails.
            this.ChangeSetLocator = pcsetlocator;

            // get all deployed content
            List<IStreamLocator> locators = pcset.ExtractStreamContents().
                Select(sc => sc.GetStreamLocator()).
                OfType<IStreamLocator>().
                Concat(new[] { pcsetlocator }).
                ToList();

            // These stream keys are the candidate anchors; the Head call below narrows them to the
            // keys the repository reports.
            List<byte[]> anchors = new LocatorEnumerator().
                WithLocators(locators).
                GetRepositoryStreams().
                Select(s => s.StreamKey).
                ToList();

            // enumerate the missing blocks
            anchors = (await repository.Head(anchors)).ToList();

            // store
            if (0 < anchors.Count)
            {
                // One upload task is started per key and all are awaited together; any failed
                // upload faults Work and so reaches SetComplete.
                var tasks = anchors.Select(s => new RepositoryStreamUploadTask(this.Repository, s, this.Security).Start());
                await Task.WhenAll(tasks.ToArray());
            }

            // The header points at the serialized change set. PublicationKey is the SHA-256 of the
            // publication identifier, or null when none was set.
            var h = new PublicationManifestHeader 
            { 
                EncodedLocator = pcsetlocator.EncodedData, 
                ContentType = "x-application/aonrpl-4271-07-03",
                PublicationKey = PublicationIdentifier?.ToSHA256()
            };

            PublicationWriteParameters pwp = await PublicationFactory.GetPublicationWriteParameters(h, this._acl, Protection: null);
            // The constructor's content type and the index set by WithContextIndex are applied on
            // top of the parameters the factory returned.
            pwp.ContentType = this.ContentTypeAttachment;
            pwp.AttachmentIndex = this.ContentIndex;
            // These are the anchors added through WithAnchor and WithAnchors.
            pwp.Anchors = this.Anchors;

            // The signer is null unless WithAttachmentSigner or the property set one.
            this.Result = await publisher.Write(pwp, this.AttachmentSigner);
            // The result carries the persisted change set, not the one passed to the constructor.
            this.Result.ChangeSet = pcset;
        }

        /// <summary>
        /// Walks the change tree depth-first, yielding a change's own locator before those of its
        /// children.
        /// </summary>
        private IEnumerable<IStreamLocator> EnumerateLocators(IChangeContainer container)
        {
            if (container is Change)
            {
                IStreamContent content = (container as Change).Content as IStreamContent;

                if (content != null)
                {
                    IStreamLocator locator = LocatorFormatter.FromSourceString(content.Source, this.Repository);

                    if (locator != null)
                    {
                        yield return locator;
                    }
                    else
                    {
                        // Content whose source gives no locator is logged and skipped.
                        Warning(condition: true, "W4381-06: content [" + (content + "] was not used."));
                    }
                }
            }

            foreach (Change child in container.Elements)
            {
                foreach (IStreamLocator locator in EnumerateLocators(child))
                {
                    yield return locator;
                }
            }
        }
    } // class
} // namespace
