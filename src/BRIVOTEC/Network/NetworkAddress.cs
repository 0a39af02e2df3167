using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using System;

namespace BRIVOTEC.Network;

/// <summary>
/// Defines the common behavior of CUBE.NET network addressess.
/// </summary>
public abstract class NetworkAddress
{
    /// <summary>
    /// String form of the network address
    /// </summary>
    public abstract String SAddress { get; }

    /// <summary>
    /// Byte array form of the network address
    /// </summary>
    public abstract Byte[] BAddress { get; }

    /// <summary>
    /// The network name (common name) of the network service.  It is typically a MachineName combined with AcceptTcpIpType.
    /// </summary>
    public abstract String NetworkName { get; }

    /// <summary>
    /// The certificate details by which the network identifies and validates the service.
    /// </summary>
    public abstract CubeNetCertificate Certificate { get; }

    /// <summary>
    /// The identifier of the network service as a public key.
    /// </summary>
    public abstract CubeNetPublicKeyInfo PublicKey { get; }

    /// <summary>
    /// Flags that the network services enough information for minimal authentication (Certificate presumed).
    /// </summary>
    public Boolean HasSubject => NetworkName != null && PublicKey != null;

    /// <summary>
    /// Implicit conversion to address subject.
    /// </summary>
    public static implicit operator Subject(NetworkAddress address)
    {
        // Each missing part throws separately so the message names the missing field.
        if (address == null)
        {
            throw new ArgumentNullException(nameof(address));
        }
        if (address.NetworkName == null)
        {
            throw new ArgumentNullException(nameof(NetworkName));
        }
        if (address.PublicKey == null)
        {
            throw new ArgumentNullException(nameof(PublicKey));
        }

        return new Subject(address.NetworkName, address.PublicKey);
    }
}
