/*
 * Gives a management node a readable label.
 */
namespace BRIVOTEC.Network
{
    public interface INetworkManagementNode
    {
        string Label { get; }
    }
}
