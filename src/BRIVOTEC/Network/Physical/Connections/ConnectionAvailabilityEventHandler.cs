namespace BRIVOTEC.Network.Physical.Connections;

/// <summary>
/// Defines a prototype for events that are promulgated from a connector instance to notify the system that connection availability has changed
/// </summary>
internal delegate void ConnectionAvailabilityEventHandler(object sender, ConnectionAvailabilityEventArgs e);
