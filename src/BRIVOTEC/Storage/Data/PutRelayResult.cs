/*
 * Marker type tagging a StorageActionResult as the reply to PUT.
 */
using BRIVOTEC.Storage.Abstract;

namespace BRIVOTEC.Storage.Data
{
    public class PutRelayResult : StorageActionResult
    {
    }
}
