/*
 * Summarises an adapter's outgoing connections and polls that summary until a condition holds or a
 * timeout passes. If the condition never holds in time, a network connection exception is thrown.
 */
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BRIVOTEC.Network;

public static class INetworkAdapterExtensions
{
    /// <summary>
    /// Wait if necessary for all outgoing conections to come to the Connected state 
    /// </summary>
    public static async Task WaitForConnections(this INetworkAdapter adapter, Double timeout = 10.00, Func<NetworkConnectionStatus, Boolean> condition = null)
    {
        Boolean wasok = false;

        // The default condition is met when there are no outgoing connections at all, or when at
        // least one of them is connected; it does not wait for every connection.
        condition ??= (NetworkConnectionStatus s) => s.OutgoingConnections == 0 || 0 < s.ActiveConnections;

        // Timeout is in seconds, so 10.0 gives a 10000 ms deadline polled about every 333 ms,
        // roughly 30 checks. A timeout of 0 yields an already completed task, so the loop body
        // never runs and the method throws.
        var wait = Task.Delay((Int32)(timeout * 1000.0));

        while (!wait.IsCompleted)
        {
            NetworkConnectionStatus status = adapter.GetConnectionStatus();

            if (condition(status))
            {
                wasok = true;
                break;
            }

            await Task.Delay(333);
        }

        if (!wasok)
        {
            throw new NetworkConnectionException("E5080-10: CUBE network connection unavailable.");
        }
    }

    /// <summary>
    /// Get summary information about network connections
    /// </summary>
    public static NetworkConnectionStatus GetConnectionStatus(this INetworkAdapter adapter)
    {
        NetworkConnectionStatus value = new();

        // Inbound connections are excluded, and sorting by endpoint text gives ActiveEndpoints a
        // stable order.
        var outgoing = adapter.Connections.Where(c => !c.IsInbound).OrderBy(c => c.RemoteEP.ToString()).ToList();

        value.OutgoingConnections = outgoing.Count;
        value.ActiveConnections = outgoing.Count(c => c.IsConnected);
        value.ActiveEndpoints = outgoing.Where(c => c.IsConnected).Select(c => c.RemoteEP.ToString()).ToArray();

        return value;
    }
}
