using System;
using System.Linq;
using Common;

namespace BRIVOTEC.Security.Data;

/// <summary>
/// Defines the certificate subject file container for CUBE.NET.
/// </summary>
/// <remarks>
/// <para>
/// The CUBE.NET certificate contains the Subject, a sequence of one or more signatures, and an optional Network Publication Record.
/// </para>
/// <para>
/// The Subject contains the Public Key Information and Network Name of the subject.
/// </para>
/// <para>
/// The Certificate Signature assert a Certificate Signature Record of the Subject.
/// </para>
/// <para>
/// The certificate may be published to the network, or supplied in a transaction or session. 
/// If published, the network must confirm that it has a sufficient number of signatures of trusted entities before erecting the network publication record. 
/// Once confirmed, the certificate may be supplied to any Network published signer and 
/// also to any entity who provide reputable identification and has a compelling reason to access.
/// </para>
/// </remarks>
public sealed class CubeNetCertificate
{
    /// <summary>
    /// Includes the standardized content and signature verification operations required by CUBE.NET.
    /// </summary>
    public CertificateDisposition Disposition;

    /// <summary>
    /// Includes the Network Name, List of Roles, and the Public Key Identifier of a subject.
    /// </summary>
    public Subject Subject;

    /// <summary>
    /// Includes a signature of the subject, and the public key of the signer.
    /// </summary>
    public Signature[] Signatures;

    /// <summary>
    /// Includes a printable key-value list of contentious restrictions and anotations
    /// </summary>
    public String ContingentRestriction;

    /// <summary>
    /// returns the object as a printable string
    /// </summary>
    public override String ToString()
    {
        // Throws NullReferenceException when Subject is null, unlike ToDebugString.
        return "CNCERT(" + String.Join(":", Subject.NetworkName, Subject.PublicKey, Disposition) + ")";
    }

    /// <summary>
    /// returns the object as a printable string (debug level detail)
    /// </summary>
    public String ToDebugString()
    {
        // Each signature without its own PublicKey is shown with the subject's key, so
        // self-signatures list the subject key identifier. A null Subject then still throws inside
        // the lambda.
        return Subject?.ToString() + " $ (" + Signatures?.Select(s => (s.PublicKey ?? Subject.PublicKey).KeyIdentifier?.To7String())?.ToSeparatorList() + ")";
    }
}
