namespace BRIVOTEC.Network.Logical.Data;

/// <summary>
/// Provides a delegate prototype for a method that handles the address validation event reported by a node
/// </summary>
public delegate void AddressValidationEventHandler(object sender, AddressValidationEventArgs args);
