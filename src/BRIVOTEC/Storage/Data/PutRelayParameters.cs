/*
 * Marker type selecting the PUT command; every field comes from StorageCommand.
 */
namespace BRIVOTEC.Storage.Data
{
    public class PutRelayParameters : Abstract.StorageCommand
    {
    }
}
