/*
 * Holds counts of active and outgoing connections and active endpoint strings.
 */
namespace BRIVOTEC.Network.Logical
{
    public class NetworkConnectionStatus
    {
        public int ActiveConnections;
        public string[] ActiveEndpoints;
        public int OutgoingConnections;
    }
}
