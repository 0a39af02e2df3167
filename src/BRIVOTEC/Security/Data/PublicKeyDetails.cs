using System;

namespace BRIVOTEC.Security.Data;

/// <summary>
/// Describes the details of a Public Key
/// </summary>
public class PublicKeyDetails
{
    /// <summary>
    /// Algorithm OID assertion
    /// </summary>
    public String AlgorithmOID;

    /// <summary>
    /// Effictive key strength metric
    /// </summary>
    public Int32 KeyBitLength;
}
