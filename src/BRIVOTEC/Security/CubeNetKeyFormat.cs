namespace BRIVOTEC.Security;

/// <summary>
/// Identifies the underlying format of a serialized key instance
/// </summary>
public enum CubeNetKeyFormat
{
    /// <summary>
    /// Whether a serialized key is a bare public key or an encoded certificate.
    /// </summary>
    SubjectPublicKey=0,
    X509EncodedCertificate=1
}
