/*
 * Searches by publication identifier alone and returns the first matching status record, or null
 * when the search yields none.
 */
using DORLERIA.Publications.Data;

// ReSharper disable once CheckNamespace
namespace DORLERIA.Publications;

public static class IPublicationManagerExtensions
{
    public static async Task<PublicationStatusRecord?> Search(this IPublicationManager pubman, string pubid)
    {
        var psp = new PublicationSearchParameters { PublicationIdentifier = pubid };
        var srr = await pubman.Search(psp);
        return srr.Records.FirstOrDefault();
    }
}
