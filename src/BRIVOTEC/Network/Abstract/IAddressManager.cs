using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Network.Abstract;

/// <summary>
/// Provides an address manager interface
/// </summary>
public interface IAddressManager : IServiceProvider
{
    /// <summary>
    /// Gets an IEnumerable of all of the recognized network addresses
    /// </summary>
    IEnumerable<NetworkAddress> Addresses { get; }
    
    /// <summary>
    /// Clears the set of known or acknowledged network addresses so that the mapping of the instances of each can start over
    /// </summary>
    void Clear();
    /// <summary>
    /// Computes a network address for the named network and optionally using the key the user provides
    /// </summary>
    /// <param name="networkname">The 80 or less UTF16 code points which, if in U+000(-7F) will be narrowed to ASCII-7 bytes **in ALL contexts** for 
    /// the address within a CUBE-MIF consensus universe</param>
    /// <param name="key">(Optional) A small RSA key whose SHA-256 hash is used to compute the last 32 bytes of the network address</param>
    NetworkAddress Compute(string networkname, object? key = null);

    /// <summary>
    /// Reconstructs an instance of an address that was previously saved
    /// </summary>
    /// <param name="sform">The object representation that has been encoded and saved via a call to NetworkAddress.Serialize()</param>
    /// <returns>An instance of the network address (not from an address manager), or null if the format is not recognized</returns>
    NetworkAddress Load(object sform);

    /// <summary>
    /// Registers a network address with the address manager and caches the instance until it is cleared - saving back the bytes (32) representing the address
    /// </summary>
    /// <param name="argument">A subject instance, or an existing network address whose bytes will be copied to produce the return value</param>
    /// <returns>The network address that was registered</returns>
    NetworkAddress Register(object argument);
}
