/*
 * Marker type selecting the GET command; every field comes from StorageCommand.
 */
namespace BRIVOTEC.Storage.Data
{
    public class GetRelayParameters : Abstract.StorageCommand
    {
    }
}
