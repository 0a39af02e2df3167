/*
 * Marker type tagging a StorageActionResult as the reply to GET.
 */
using BRIVOTEC.Storage.Abstract;

namespace BRIVOTEC.Storage.Data
{
    public class GetRelayResult : StorageActionResult
    {

    }
}
