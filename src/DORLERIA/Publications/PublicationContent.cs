/*
 * Lazily loads a publication's content. The header's encoded locator is decoded once. The first
 * ChangeSet read opens a PublicationContentStream over that locator, buffers all of it in memory,
 * and deserializes it as an XML change set. Both values are cached as Tasks in Lazy fields, so all
 * callers share one load, including a failed one.
 */
using DORLERIA.Changes;
using DORLERIA.Publications.Data;
using DORLERIA.Serialization;
using DORLERIA.Streams;
using DORLERIA.Streams.IO;
using DORLERIA.Streams.IO.Contexts;
using Common;

namespace DORLERIA.Publications;

public class PublicationContent
{
    private readonly Lazy<Task<ChangeSet?>> _changeset;
    private readonly Lazy<Task<IStreamLocator>> _locator;

    public PublicationContent(PublicationEntry entry, PublicationManifestHeader header)
    {
        Entry = entry;
        Header = header;
        _changeset = new Lazy<Task<ChangeSet?>>(GetChangeSet);
        _locator = new Lazy<Task<IStreamLocator>>(ValidateStreamLocator);
    }

    public PublicationEntry Entry { get; }

    public PublicationManifestHeader Header { get; }

    public Task<ChangeSet?> ChangeSet => _changeset.Value;

    protected Task<IStreamLocator> Locator => _locator.Value;

    private async Task<IStreamLocator> ValidateStreamLocator()
    {
        // Load runs synchronously; the result is only wrapped in a completed Task.
        return await Task.FromResult(new LocatorFactory(null)
            .Load(Header.EncodedLocator));
    }

    private async Task<ChangeSet?> GetChangeSet()
    {
        PublicationContentStream stream;
        var locator = await Locator;

        using (var context = new RepositoryReadContext("R4583-05").WithRepositories(null))
        using (var buffer = new MemoryStream())
        {
            using (stream = new PublicationContentStream(this, locator))
            {
                await stream.CopyToAsync(buffer);
                // The whole content is buffered first, so the serializer reads from a seekable
                // stream that starts at zero.
                buffer.Position = 0;
                return new XmlChangeSetSerializer().Read(buffer);
            }
        }
    }
}
