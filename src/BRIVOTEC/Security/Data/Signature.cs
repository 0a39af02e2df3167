using System;

namespace BRIVOTEC.Security.Data;

/// <summary>
/// Represents the information container for a certificate signature.
/// </summary>
public class Signature
{
    /// <summary>
    /// Signer public key information
    /// </summary>
    public CubeNetPublicKeyInfo PublicKey;

    /// <summary>
    /// Time that the signature was created since 1/1/1970
    /// </summary>
    public DateTime TimeCreated;

    /// <summary>
    /// The CUBE.NET binary serialization of the verify function
    /// </summary>
    public Byte[] Verifier;

    /// <summary>
    /// Accept or Reject this Subject
    /// </summary>
    public CertificateDisposition Disposition;

    /// <summary>
    /// Status of associated signature verification
    /// </summary>
    public CertificateValidationResult Status;
}
