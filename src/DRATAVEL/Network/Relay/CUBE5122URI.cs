namespace DRATAVEL.Network.Relay;

/// <summary>Describes a structured location of a CUBE relay service.</summary>
public class CUBE5122URI
{
	/// <summary>Friendly name of the service.</summary>
	public string? ServiceName;

	/// <summary>Array of Relay-hub endpoints to contact with.</summary>
	public string[]? RelayEndpoints;
}
