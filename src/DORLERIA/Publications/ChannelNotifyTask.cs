/*
 * Publishes a notification for a channel as a background task. The constructor fixes the ACL, the
 * attachment settings, the protection and an anchor derived from the channel URI. Begin starts
 * Work, which gets the publication service from the task's repository and builds a manifest header
 * pointing at the change-set locator. Work then turns the header into write parameters through
 * PublicationFactory, overrides the attachment fields and anchors, and writes as the actor. Any
 * fault from Work reaches SetComplete.
 */
using DORLERIA.Publications.Abstract;
using DORLERIA.Publications.Data;
using DORLERIA.Replication;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using DORLERIA.Streams;
using Common;
using Security.Context;

// ReSharper disable once CheckNamespace
namespace DORLERIA.Publications;

public class ChannelNotifyTask : PublisherTask<PublicationResult>
{
    /// <summary>
    /// The base repository is the first one in cp.Repositories, so a channel with no repositories
    /// makes First() throw.
    /// </summary>
    public ChannelNotifyTask(ChannelParameters cp, ISecurityContext actor, IStreamLocator pcsetlocator,
        IPublicationProtection protection) :
        base(actor, cp.Repositories.First())
    {
        CP = cp;
        Actor = actor ?? throw new ArgumentNullException(nameof(actor));
        ChangeSetLocator = pcsetlocator;
        ContentIndex = ".";
        ContentTypeAttachment = "x-application/message-4530-05";
        // Read access is granted only to the channel's security user. The entry constructor throws
        // if that name is null or malformed.
        ACL = new PublicationACL().WithEntry(cp.Security.UserName, PublicationPermission.read);
        Protection = protection;
        // The anchor is the SHA-256 of the channel URI, so every notification for the same channel
        // carries the same anchor.
        AddAnchor(PublicationOperations.GetChannelURI(cp).ToSHA256());
    }

    public PublicationACL ACL { get; }
    public ISecurityContext Actor { get; }

    protected ChannelParameters CP { get; }

    protected IStreamLocator ChangeSetLocator { get; }

    public string ContentIndex { get; set; }

    public string ContentTypeAttachment { get; set; }

    public IPublicationProtection Protection { get; }

    /// <summary>
    /// When this is null, the header's PublicationKey is null too.
    /// </summary>
    public string? PublicationIdentifier { get; set; }

    /// <summary>
    /// The default value means "not set" and is replaced in Work.
    /// </summary>
    public DateTime PublicationTime { get; set; }

    public override void Begin()
    {
        // Begin returns at once. A faulted Work passes its AggregateException to SetComplete, and
        // a successful run passes null.
        Work().ContinueWith(t =>
        {
            SetComplete(t.Exception);
        });
    }

    private async Task Work()
    {
        Repository.GetRepositoryService<IPublicationService>(out var publisher, Security!);

        // The time is filled only while it is still default. A time set by the caller is kept, and
        // a second run reuses the first generated time.
        PublicationTime = default != PublicationTime ? PublicationTime : UniqueTimeSource.GetUniqueTime();

        var header = new PublicationManifestHeader
        {
            EncodedLocator = ChangeSetLocator.EncodedData,
            ContentType = "x-application/aonrpl-4271-07-03",
            PublicationKey = PublicationIdentifier?.ToSHA256(),
            PublicationTime = PublicationTime
        };

        var pcparams = await PublicationFactory.GetPublicationWriteParameters(header, ACL, Protection);
        // These are assigned after the factory call, so they take precedence over whatever the
        // factory put in pcparams.
        pcparams.ContentType = ContentTypeAttachment;
        pcparams.AttachmentIndex = ContentIndex;
        pcparams.Anchors = Anchors;

        Result = await publisher.Write(pcparams, Actor);
    }
}
