/*
 * Tests the ManifestKind extension methods that classify kinds: whether a kind has participants
 * and needs publication, notification or collection security.
 */
using DORLERIA.Manifest;
using Xunit;

namespace core.tests.DORLERIA;

public class ManifestKindClassifierTests
{
    [Fact]
    public void GroupKindsNeedPublicationNotificationAndCollectionSecurity()
    {
        var kind = ManifestKind.MemberGroup;
        Assert.True(kind.HasParticipants());
        Assert.True(kind.IsPublicationRequired());
        Assert.True(kind.IsNotificationRequired());
        Assert.True(kind.HasCollectionSecurity());
    }

    [Fact]
    public void PostingHasParticipantsButNeedsNoPublication()
    {
        Assert.True(ManifestKind.Posting.HasParticipants());
        Assert.False(ManifestKind.Posting.IsPublicationRequired());
        // Whether a kind has participants does not determine whether it needs collection security.
        Assert.False(ManifestKind.ChatConversation.HasCollectionSecurity());
    }
}
