using DORLERIA.Manifest;
using Xunit;

namespace core.tests.DORLERIA;

public class ManifestKindClassifierTests
{
    [Theory]
    [InlineData(ManifestKind.MemberGroup)]
    [InlineData(ManifestKind.SubordinateGroup)]
    [InlineData(ManifestKind.OrganizationGroup)]
    public void GroupKindsNeedPublicationNotificationAndCollectionSecurity(ManifestKind kind)
    {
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
        Assert.False(ManifestKind.ChatConversation.HasCollectionSecurity());
    }

    [Fact]
    public void DefaultContainerPathDependsOnKind()
    {
        Assert.Equal("/", ManifestKind.PrivateFolder.GetDefaultContainerPath());
        Assert.Equal("/Shared", ManifestKind.SharedFolder.GetDefaultContainerPath());
        Assert.Equal("/Conversations", ManifestKind.ChatConversation.GetDefaultContainerPath());
        Assert.Equal("/Publications", ManifestKind.MemberGroup.GetDefaultContainerPath());
    }
}
