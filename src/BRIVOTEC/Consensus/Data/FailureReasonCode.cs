using Common;

namespace BRIVOTEC.Consensus.Data;

/// <summary>
/// Codes the reason for a failure being communicated in a failure message
/// </summary>
[PersistedEnumValues]
public enum FailureReasonCode
{
    /// <summary>
    /// The node is not reachable
    /// </summary>
    NodeUnavailable = 0,
    /// <summary>
    /// A node's insertion service is not available
    /// </summary>
    NodeDisabled = 1,
    /// <summary>
    /// A certificate that is being asked or requested is rejected
    /// </summary>
    CertificateRejected = 2,
    /// <summary>
    /// Failed to execute the message at the targeted node
    /// </summary>
    FunctionFailure = 3
}
