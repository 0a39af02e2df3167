/*
 * Wraps encoded key bytes, either a raw subject public key or a full X.509 certificate. On demand
 * it derives a Base32 SHA-1 key identifier and, for certificates only, an X509Certificate2.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Common;
using Serialization.BER;

namespace BRIVOTEC.Security.Data;

/// <summary>
/// Describes CUBE Network public key information
/// </summary>
public class RawPublicKeyInfo : CubeNetPublicKeyInfo
{
    public override X509Certificate2 KeyCertificate => _cert.Value;

    public override String KeyIdentifier => _keyidentifier.Value;

    public override Byte[] Encoded { get; }

    public override CubeNetKeyFormat Format { get; }

    private readonly Lazy<String> _keyidentifier;
    private readonly Lazy<X509Certificate2> _cert;

    /// <param name="encoded">encoded certificate data</param>
    public RawPublicKeyInfo(Byte[] encoded, CubeNetKeyFormat format = CubeNetKeyFormat.SubjectPublicKey)
    {
        Encoded = encoded ?? throw new ArgumentNullException(nameof(encoded));
        Format = format;
        // Both values are computed on first access and cached, so parse errors surface then, not
        // in the constructor.
        _keyidentifier = new Lazy<String>(ValidateKeyIdentifier);
        _cert = new Lazy<X509Certificate2>(ValidateKeyCertificate);
    }

    /// <summary>
    /// For a certificate only element 6 of the first top-level element is hashed, which in a
    /// version 3 X.509 tbsCertificate is subjectPublicKeyInfo; every other format hashes all
    /// encoded bytes.
    /// </summary>
    private String ValidateKeyIdentifier()
    {
        return Format switch
        {
            CubeNetKeyFormat.SubjectPublicKey => Encoded.ToSHA1().ToBase32(),
            CubeNetKeyFormat.X509EncodedCertificate => BERNode.Parse(Encoded).Nodes[0].Nodes[6].GetOuterBytes().ToSHA1().ToBase32(),
            _ => Encoded.ToSHA1().ToBase32()
        };
    }
    /// <summary>
    /// Non-certificate formats carry no certificate, so KeyCertificate is null for them.
    /// </summary>
    private X509Certificate2 ValidateKeyCertificate()
    {
        return Format switch
        {
            CubeNetKeyFormat.X509EncodedCertificate => new X509Certificate2(Encoded),
            _ => null
        };
    }

    public override String ToString()
    {
        // The format appears as the first letter of its enum name.
        return GetType().Name + "(" + KeyIdentifier.To7String() + "," + Format.ToString().Substring(0, 1) + ")";
    }
}
