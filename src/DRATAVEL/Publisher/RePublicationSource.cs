/*
 * Adapts a captured manifest entry into an IPublicationSource so that it can be published again.
 * Most descriptive properties come straight from the entry's manifest, held in OP. The change set
 * is built lazily from the entry's own elements when it is first read. The access list is
 * synthesized: the publisher gets owner permission and "public" gets read. Publication results
 * reported back are passed to the validator's ReportPublications, which rewrites the captured
 * manifest, so the validator must have finished Capture first.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using Common;
using Security.Context;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Shell;
using DORLERIA.Streams;
using DORLERIA.Extensions;
using DRATAVEL.Publisher.Abstract;
namespace DRATAVEL.Publisher; 
class RePublicationSource : IPublicationSource
{
	/// <summary>
	/// Built on the first read of ChangeSet and reused after that.
	/// </summary>
	private readonly Lazy<ChangeSet> _changeset;
	// exposed
	public PublicationACL AccessControl { get; }

	public IEnumerable<byte[]> Anchors => OP.Anchors;

	public ISecurityContext? Author => null;

	public bool CanManifestBeSaved => false;

	public ChangeSet ChangeSet => _changeset.Value;

	public string? CollectionURI => null;

	public string ContentType => Validator.ContentType;

	public string? DisplayName => OP.DisplayName;

	public string? Description => OP.Description;

	public bool HasCollectionSecurity => false;

	public ManifestKind Kind => OP.Template;

	public IPublicationManifest ManifestToPublish => OP;

	/// <summary>
	/// Reading Sharing always throws NotSupportedException.
	/// </summary>
	public SharingGroup Sharing => throw new NotSupportedException();

	public bool ParticipantNotificationRequired => false;

	public string PublicationIdentifier => OP.PublicationIdentifier;

	public string? CollectionTemplate => OP.CollectionTemplate.ToString();

	public DateTime PublicationDate => OP.PublicationDate;

	public IEnumerable<PublicationReference> References => OP.References;

	/// <summary>
	/// Always empty.
	/// </summary>
	public IEnumerable<PublicationResult> Publications => [];

	public IEnumerable<IRepositoryLocator> Repositories { get; }

	public bool WasManifestLoaded => true;
	// internal
	private IManifestEntry Entry { get; }
	private IPublicationManifest OP { get; }
	private ManifestValidator Validator { get; }
	public RePublicationSource(IManifestEntry mentry, ManifestValidator validator, IEnumerable<IRepositoryLocator> repositories, ISecurityContext publisher)
	{
		Entry = mentry;
		OP = Entry.Manifest;
		Validator = validator;
		Repositories = repositories;
		// synthesize access control
		AccessControl = new PublicationACL();
		// WithEntry returns the list it builds, so each result is reassigned to keep the earlier
		// entries.
		AccessControl = AccessControl.WithEntry(publisher.UserName, PublicationPermission.owner);
		AccessControl = AccessControl.WithEntry("public", PublicationPermission.read);
		_changeset = new Lazy<ChangeSet>(ValidateChangeSet);
	}
	// check
	private ChangeSet ValidateChangeSet()
	{
		// Copies the entry's elements into a new change set unchanged, without prefixing any path.
		return ChangeSetFactory.CreateChangeSet().WithElements([.. Entry.Self.Elements]);
	}

	public IEnumerable<PublicationResult> GetNotifications(SharingParticipant sp)
		=> [];

	/// <summary>
	/// Only result.Results is forwarded; the participant argument is ignored.
	/// </summary>
	public void ReportPublication(PublicationResultCollection result, SharingParticipant? sp = null)
	// let the validator do the reporting in it's favorite way
		=> Validator.ReportPublications(result.Results);

	/// <summary>
	/// Only writes a restraint log message and does not keep the given publications.
	/// </summary>
	public void SetPublications(IEnumerable<PublicationResult> existing)
		=> Log.Restraint("R4983-04: TODO: @SetPublications: capture publisher publications");
}
