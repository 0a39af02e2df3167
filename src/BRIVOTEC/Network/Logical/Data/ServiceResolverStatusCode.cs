namespace BRIVOTEC.Network.Logical.Data;

/// <summary>
/// The service status code (90-matching) is the code that is either being returned or may be returned on occasion by
/// a service name resolver state in response to a request to have an addressing information applied to an explicit
/// service name
/// </summary>
public enum ServiceResolverStatusCode
{
    /// <summary>
    /// Indicates that a service status request was successful
    /// </summary>
    Successful = 0x00,
    /// <summary>
    /// Indicates that a service status request failed with a code that does not have
    /// any defined status value (see below) reported by a resolver state instance.
    /// </summary>
    UnspecifiedError = 0x41,
    /// <summary>
    /// Indicates that a service status request failed relative to the service
    /// name not matching any of the identifiable supported service names that
    /// are advertised by the transponed fabric.
    /// </summary>
    ServiceNotFound = 0x42,
    /// <summary>
    /// Indicates that resolver instance does not support the operation requested as part of a service status request
    /// </summary>
    ActionNotSupported = 0x43,
    /// <summary>
    /// Indicates that a service name could not be resolved into a service adapter because no bindings are availale
    /// </summary>
    BindingsUnavailable = 0x44,
    /// <summary>
    /// Indicates that a service status service request failed relative to the service name not matching any of the
    /// valid rules for assuring a name-like structure is in place
    /// </summary>
    InvalidServiceName = 0x45
}
