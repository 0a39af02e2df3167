using Common;

namespace BRIVOTEC.Network;

/// <summary>
/// Stored numerically; keep existing values.
/// </summary>
[PersistedEnumValues]
public enum NetworkAddressFormat
{
    /// <summary>
    /// No format has been set.
    /// </summary>
    Unspecified = 0x00,
    /// <summary>
    /// A binary format for a constituent elements of a 256-bit address
    /// </summary>
    Binary = 0x01,
    /// <summary>
    /// Provides a network name, colon, and base-64 encoded string for the compuited SHA256 value of an RSA 2048 or smaller public key the node is identified by.
    /// </summary>
    NameAndKey = 0x02
}
