/*
 * A DORLERIAStream over a publication's content locator. When it builds its repository read
 * context, it adds the owning entry's content repositories, so reads resolve against where that
 * publication is stored.
 */
using DORLERIA.Repositories;
using DORLERIA.Streams;
using DORLERIA.Streams.IO.Contexts;

namespace DORLERIA.Publications;

public class PublicationContentStream : DORLERIAStream
{
    public PublicationContentStream(PublicationContent content, IStreamLocator locator)
        : base(locator)
    {
        this.Content = content;
    }

    public PublicationContent Content { get; }

    protected override RepositoryReadContext CreateRepositoryContext()
    {
        return base.CreateRepositoryContext().WithRepositories(this.Content.Entry.ContentRepositories.Locators);
    }
}
