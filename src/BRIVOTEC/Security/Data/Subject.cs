using System;
using Common;

namespace BRIVOTEC.Security.Data;

/// <summary>
/// Represents a network certified public key identification.
/// </summary>
public class Subject
{
    /// <summary>
    /// Subject Common Name
    /// </summary>
    public String NetworkName { get; }

    /// <summary>
    /// Subject Public Key Information
    /// </summary>
    public CubeNetPublicKeyInfo PublicKey { get; set; }

    /// <summary>
    /// Neither argument is checked for null; NetworkAddress's conversion checks both before calling
    /// this.
    /// </summary>
    public Subject(String name, CubeNetPublicKeyInfo publickey)
    {
        NetworkName = name;
        PublicKey = publickey;
    }

    /// <summary>
    /// returns the object as a printable string
    /// </summary>
    public override String ToString()
    {
        // Throws when PublicKey or its KeyIdentifier is null.
        return GetType().Name + "(" + NetworkName + ", " + PublicKey.KeyIdentifier.To7String() + ")";
    }
}
