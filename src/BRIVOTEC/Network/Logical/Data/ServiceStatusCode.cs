namespace BRIVOTEC.Network.Logical.Data
{
    /// <summary>
    /// The service status code is the code that is either being returned or may be returned
    /// on occasion by a service state instance in response to a service status request being
    /// received.
    /// </summary>
    public enum ServiceStatusCode
    {
        /// <summary>
        /// Indicates that a service status request was successful
        /// </summary>
        Successful = 0x00,
        /// <summary>
        /// Indicates that a service status request failed because the request is not
        /// supported by a service state instance.
        /// This is returned when a service state instance does not support one of the operations
        /// requested in the bitmap field of a service status request message.
        /// </summary>
        RequestUnsupported = 0x01,
        /// <summary>
        /// Indicates that a service status request failed with a code that does not have
        /// any defined status value (see below) reported by a service state instance.
        /// </summary>
        RequestFailed = 0x02,
        /// <summary>
        /// Indicates that a service status request failed because the caller did not present
        /// valid credentials to resolve authcntx, or an expired, or a disallowed credentials arrangement, into validated credentials.
        /// Validated credentials do not guarantee access to a particular service state instance.
        /// </summary>
        AuthenticationError = 0x03,
        /// <summary>
        /// Indicates that a service status request failed because the service cannot be provided
        /// in the context of the network node because the network node is not a member of any 
        /// contingent that is designated as a security enclave for the service.
        /// </summary>
        AccessDenied = 0x05
    }
}
