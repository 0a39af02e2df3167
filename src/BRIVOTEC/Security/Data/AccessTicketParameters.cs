using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Security.Data;

/// <summary>
/// Describes access to network endpoints
/// </summary>
public class AccessTicketParameters
{
    /// <summary>
    /// Required: definition timestamp of access arguments
    /// </summary>
    public DateTime Timestamp;

    /// <summary>
    /// Required: Client certificate data to specify access permissions
    /// </summary>
    public X509Certificate2 ClientCertificate;

    /// <summary>
    /// Required: Certificate data of service providing network endpoint
    /// </summary>
    public X509Certificate2 HostCertificate;

    /// <summary>
    /// Optional: network group name memberships
    /// </summary>
    public IEnumerable<String> GroupNames;

    /// <summary>
    /// Optional: network service quota
    /// </summary>
    public QuotaAssertion Quota;
}
