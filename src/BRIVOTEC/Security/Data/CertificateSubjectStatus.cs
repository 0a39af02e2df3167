using System;

namespace BRIVOTEC.Security.Data;

/// <summary>
/// Represents the certificate information mainter by the network publicly.
/// </summary>
public class CertificateSubjectStatus
{
    /// <summary>
    /// The subject.
    /// </summary>
    public Subject Subject; 

    /// <summary>
    /// The number of current accept votes.
    /// </summary>
    public Int32 NumberOfAcceptVoters;

    /// <summary>
    /// The number of current reject votes.
    /// </summary>
    public Int32 NumberOfRejectVoters;

    /// <summary>
    /// The last time signed.
    /// </summary>
    public DateTime LastTimeSigned;

    /// <summary>
    /// Intst of signer key information.
    /// </summary>
    public CubeNetPublicKeyInfo[] Signers;
}
