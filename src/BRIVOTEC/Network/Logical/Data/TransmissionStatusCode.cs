namespace BRIVOTEC.Network.Logical.Data;

/// <summary>
/// The transmission status code is the code that is either being returned or may be returned on occasion by
/// a service state instance in response to a relay state instance having processed a relay message
/// </summary>
public enum TransmissionStatusCode
{
    /// <summary>
    /// Indicates that a relay message was successfully sent to the indicated recipient
    /// </summary>
    Success = 0x00,
    /// <summary>
    /// Indicates that a relay request fails due to a code that does not have a defined status value (see below) as
    /// reported by a relay state instance when failing to process a relay request.
    /// </summary>
    UnspecifiedFailure = 0x01,
    /// <summary>
    /// Indicates that a relay request fails due to the address
    /// indicated as the recipient of the relay request currently not
    /// having a route that matches the address.
    /// </summary>
    RouteUnavailable = 0x02,
    /// <summary>
    /// Indicates that a relay request cannot be satisfied due to
    /// service absence for a recipient that is not directly well-connected
    /// to the node that is located at the address.
    /// </summary>
    ServiceUnavailable = 0x03,
    /// <summary>
    /// Indicates that a relay request cannot be satisfied due an attempt
    /// to send a message class to a destination that has termination points
    /// that are being bound as a terminal subnet (TSub).
    /// </summary>
    RequestNotSupported = 0x04
}
