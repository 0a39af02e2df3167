namespace BRIVOTEC.Consensus.Client;

/// <summary>
/// Reads named content; dispose it once reading is done.
/// </summary>
public interface IContentReader : IDisposable
{
    /// <summary>
    /// The content type of the content that is resulting the HTTP transaction
    /// </summary>
    public string ContentType { get; }

    /// <summary>
    /// Copies the content into the destination stream; the caller owns that stream.
    /// </summary>
    Task Read(Stream destination);
}
