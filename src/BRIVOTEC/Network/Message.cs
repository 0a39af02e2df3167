using System;

namespace BRIVOTEC.Network;

/// <summary>
/// Defines a general message class.
/// </summary>
public abstract class Message
{
    /// <summary>
    /// The services referenced by this network address (probably contextual).
    /// </summary>
    public NetworkAddress Sender;

    /// <summary>
    /// The service receiving this message.
    /// </summary>
    public NetworkAddress Recipient;

    /// <summary>
    /// Network time stamp.
    /// </summary>
    public DateTime Timestamp;

    /// <summary>
    /// Equals the Timestamp of the corresponding request message if this message is a response.
    /// </summary>
    public DateTime RequestTimestamp;

    /// <summary>
    /// Number of network hops accumulated through message transitions.  Corresponds to the TTL:Hops property, but not incremented by delivery.
    /// </summary>
    public Int32 Hop;

    /// <summary>
    /// Optional session authentication data.
    /// </summary>
    public Byte[] AuthenticationData;

    /// <summary>
    /// Flags that this message is a request, not a response.
    /// </summary>
    public Boolean IsRequest => default(DateTime) == RequestTimestamp;

    /// <summary>
    /// Flags that this message is a response to a request.
    /// </summary>
    public Boolean IsResponse => !IsRequest;

    public override String ToString()
    {
        // Each address is cut to 12 characters and padded to 16 so log columns line up.
        return GetType().Name + "(" + Sender.ToPrintableString().PadRight(16) + "," + Recipient.ToPrintableString().PadRight(16) + ")";
    }
}
