namespace Communication.Client.WebSocket.MIF;

/// <summary>
/// Model descriptor for each connection object.
/// </summary>
public class WebSocketClientMD
{
	/// <summary>
	/// Location is the entry's location. Disposition is one of "idle", "pending" or "busy".
	/// </summary>
	public string Location;
	public string Disposition;
}
