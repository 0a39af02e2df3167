using System;

namespace BRIVOTEC.Security.Data;

/// <summary>
/// Describes the parameters to select access credentials.
/// </summary>
public class CredentialSelectionParameters
{
    /// <summary>
    /// The Id of the signer using a CUBE formatted issuer OID.
    /// </summary>
    public String KeyIdentifier;

    /// <summary>
    /// The certificate fingerprint.
    /// </summary>
    public String CertificateHash;

    /// <summary>
    /// The network name (common name)
    /// </summary>
    public String QualifiedName;

    /// <summary>
    /// The network name.
    /// </summary>
    public String NetworkName;
}
