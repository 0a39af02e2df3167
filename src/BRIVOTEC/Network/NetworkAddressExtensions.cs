using System;

namespace BRIVOTEC.Network;

public static class NetworkAddressExtensions
{
    /// <summary>
    /// Returns a twelve character printable identifier useful for debug and log displays
    /// </summary>
    public static String ToPrintableString(this NetworkAddress lna)
    {
        // Falls back to ToString and then to "(?)", so a null address prints instead of throwing.
        String name = lna?.NetworkName ?? lna?.ToString() ?? "(?)";

        // Longer names are truncated, e.g. a 20-character name keeps its first 12 characters.
        if (12 < name.Length) name = name[..12];

        return name;
    }
}
