namespace BRIVOTEC.Consensus.Data;

/// <summary>
/// Work with the quota manager resource management is performed
/// </summary>
public enum QuotaInquiryAction
{
    /// <summary>
    /// Provides for a simple ping and status request
    /// </summary>
    QuotaStatus = 0,
    /// <summary>
    /// Requests a non-zero amount of quota
    /// </summary>
    QuotaAcquire = 1
}
