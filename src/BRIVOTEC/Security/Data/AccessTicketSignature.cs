using System;

namespace BRIVOTEC.Security.Data;

/// <summary>
/// Describes access signature
/// </summary>
public class AccessTicketSignature
{
    /// <summary>
    /// key identifier of associated signer certificate
    /// </summary>
    public Byte[] KeyIdentifier;

    /// <summary>
    /// Signature type
    /// </summary>
    public Int32 SignatureType;

    /// <summary>
    /// Signature time
    /// </summary>
    public DateTime SignatureTime;

    /// <summary>
    /// Verification data
    /// </summary>
    public Byte[] VerifyData;

    /// <summary>
    /// Holds the certificate that asserts the signature
    /// </summary>
    public Byte[] SignerCertificate;
}
