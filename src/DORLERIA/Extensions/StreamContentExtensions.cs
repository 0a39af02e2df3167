/*
 * Adds digest refreshing and fluent repository selection to stream content.
 */
using System.Security.Cryptography;
using DORLERIA.Streams;

namespace DORLERIA.Extensions;

public static class StreamContentExtensions
{
    public static void UpdateDigest(this IStreamContent sc)
    {
        // Only dynamic content without an original digest recalculates; otherwise nothing happens.
        if(sc.OriginalDigest == null && sc is IDynamicStreamContent dsc)
        {
            dsc.CalculateDigest();
        }
    }

    public static IStreamContent WithRepository(this IStreamContent sc, object repository)
    {
        sc.SetSelectedRepository(repository);
        return sc;
    }
}
