/*
 * Creates a self-signed credential certificate from a CredentialParameters set and saves it either
 * to an X509 store or to a password-protected PFX file. CreateCredential first checks that an
 * existing PFX may be overwritten, then validates the user name and generates an RSA or P-256 key.
 * It adds key-usage, optional enhanced-key-usage, optional repository and SAN extensions,
 * self-signs, and re-imports the result so its private key can be exported. StoreCertificate then
 * validates the name again, writes the certificate through the store or file path, and returns key
 * identifier, derived user name, hash and file name in a SecurityStatusResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using DORLERIA.Security.Data;
using Security.Context;
using Security.Interfaces.Passwords;
using Security.P4661;

namespace DORLERIA.Security;

public class DORLERIACertificateFactory
{
    /// <summary>
    /// Service name placed in the P4661 extension next to the repository URI when CreateCredential
    /// is given one.
    /// </summary>
    public static string ApplicationService => "catchat";
    protected static bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(DORLERIACertificateFactory));

    /// <summary>
    /// Writes a debug log entry only when condition is true; callers pass ShowVerbose for optional
    /// tracing or true to log unconditionally.
    /// </summary>
    protected static void Trace(bool condition, string message, params Object[] data)
    {
        if (condition)
            Common.Log.CreateDebug().WithHeader(@"[{0,-30}] {1}", "DORLERIACertificateFactory", message).WithData(data).Submit();
    }

    public static SecurityStatusResult CreateCredential(CredentialParameters cp)
    {
        // Collects the generated key objects so the finally block disposes them after
        // MakeExportable has re-imported the certificate.
        DisposalContext dx = new(true);
        X509Certificate2 certificate;
        UserNameInfo      un;
        CertificateRequest request;
        X500DistinguishedName certificateDistinguishedName;

        // Runs before any key is generated, so a refused overwrite of an existing PFX fails before
        // any expensive work.
        CheckExistingFile(cp);

        string         username                  = cp.Name;

        un = DORLERIA.Validation.UserNameValidator.ParseUserName(username, false);
        if(un.KeyID != null)
            throw new ArgumentException("E5142-11: username must be include a key-identifier.");
        // Email-style names are refused for self-signed certificates; the parsed name kind decides
        // this, not the raw string.
        if (un.BaseKind == UserBaseNameKind.EmailName)
            throw new ArgumentException("E5142-12: self-signed certificates must not use an email-name.");

        certificateDistinguishedName  = new X500DistinguishedName("CN=" + username);

        // 需要在 UTC 基准上推导（否则在东八区可能上午时间将证书向后
        // 调整一天），同时要遵循当前 OS 的 UTC 成权值（禁止加上任何
        // 修正偏移量）；将时间截掉至最近的 UTC 日（只留年月日）。

        DateTimeOffset now            = DateTime.UtcNow;
        // Keeps only the UTC date: a creation at 15:30 UTC gives a validity start of 00:00 UTC
        // that same day, and notAfter is that midnight ten calendar years later.
        DateTimeOffset notBefore      = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, TimeSpan.Zero);
        DateTimeOffset notAfter       = notBefore.AddYears(10);

        try{
            // Matching is case-insensitive through ToUpper, and a null Algorithm takes the RSA
            // case.
            switch(cp.Algorithm?.ToUpper()){
                case null:
                case "RSA":
                    // NumberOfBits of zero means the 2048-bit default; any other value is passed
                    // to RSA.Create unchanged.
                    RSA rsa          = RSA.Create(cp.NumberOfBits == 0 ? 2048 : cp.NumberOfBits);
                    dx.AddDisposal(rsa);
                    request          = new
                        CertificateRequest(certificateDistinguishedName,rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
                    break;
                case "P256":
                case "ECC":
                    // Both ECC spellings always use the NIST P-256 curve, so NumberOfBits has no
                    // effect here.
                    ECDsa    ecdsa    = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    dx.AddDisposal(ecdsa);
                    request          = new
                        CertificateRequest(certificateDistinguishedName,ecdsa,HashAlgorithmName.SHA256);
                    break;
                default:
                    throw new NotSupportedException("E47711-14: DORLERIA certificate algorithm "
                                                    + cp.Algorithm.Quote() + " was not supported.");
            }

            X509KeyUsageExtension keyUsageExtension = new
                X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign|X509KeyUsageFlags.KeyAgreement|X509KeyUsageFlags.DataEncipherment|X509KeyUsageFlags.KeyEncipherment|X509KeyUsageFlags.DigitalSignature,true);

            request.CertificateExtensions.Add(keyUsageExtension);

            // 按照要求增加额外的“x509 增强密钥用法”的具体项内容
            X509EnhancedKeyUsageExtension ekuExtension;
            // The enhanced key usage extension is added only when at least one usage is given; a
            // null or empty array leaves it out.
            if (cp.ExtendedKeyUsage?.Length > 0)
            {
                ekuExtension = CreateEnhancedKeyUsageExtension(cp.ExtendedKeyUsage);
                request.CertificateExtensions.Add(ekuExtension);
            }
            
            if(cp.RepositoryURI!=null){                
                P4661CertificateExtension p4661Application = new 
                    P4661CertificateExtension(new []{ApplicationService},new []{cp.RepositoryURI});
                request.CertificateExtensions.Add(p4661Application);
            }
                    
            // A failure while building the SAN extension is logged and swallowed, so the
            // certificate is still issued, just without a SAN.
            try{
                X509SanExtension sanExtension = new
                    X509SanExtension(new[] { username });

                request.CertificateExtensions.Add(sanExtension);
            }catch(Exception x){
                Common.Log.Create(LogSeverity.forward)
                            .WithHeader("W5096-13: SAN extension not created:")
                            .WithExceptionData(x)
                            .Submit();
            }

            certificate = request.CreateSelfSigned(notBefore,notAfter);
            // The certificate is copied into an exportable form here because the finally block
            // disposes the key objects it was created with.
            certificate = MakeExportable(certificate);
        }finally{
            dx.Dispose();
        }

        return StoreCertificate(cp,certificate);
    }

    /// <summary>
    /// Validates the name and private key, persists the certificate through the store or file path,
    /// then fills the result; FileName stays null on the store path.
    /// </summary>
    static SecurityStatusResult StoreCertificate(CredentialParameters p,X509Certificate2 c)
    {
        string filename = null;
        {
            string username = p.Name;
            // The name must pass either the identifier or the host-name check; failing both aborts
            // before anything is written.
            if(!NameValidation.ValidateIdentifier(username) && !NameValidation.ValidateHostName(username))
                throw new ArgumentException("E4771-16: certificate username was not accepted.");

            // Both storage paths need the private key, so a certificate without one is rejected
            // here.
            if (!c.HasPrivateKey)
                throw new InvalidOperationException("E4830-08: credential private-key required.");

            if (p.UseStore)
            {
                StoreCertificateToStore(p, c);
            }
            else
            {
                StoreCertificateToFile(p, c);
                filename = PfxProtectionService.DerivePfxFileName(p);
            }
        }

        SecurityStatusResult        result = new SecurityStatusResult();
        {
            // KeyID is computed first because DeriveUserName combines it with the parameter name.
            result.KeyID          = c.GetDORLERIAKeyIdentifier().ToBase32();
            result.UserName       = PfxProtectionService.DeriveUserName(p.Name,result.KeyID);
            result.CertHashString = c.GetCertHashString();
            result.RepositoryURI  = p.RepositoryURI;
            result.Disposition    = "created";
            // FileName holds the PFX path for file storage and is null when a store was used.
            result.FileName       = filename;
        }
        return result;
    }

    private static void StoreCertificateToStore(CredentialParameters p, X509Certificate2 c)
    {
        // UseMachineStore selects LocalMachine, otherwise CurrentUser; a null StoreName falls back
        // to the personal store "MY".
        StoreLocation storeLocation = p.UseMachineStore ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
        string        storeName     = p.StoreName       ?? "MY";

        using (X509Store store = new X509Store(storeName, storeLocation))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(c);
        }

        Trace(ShowVerbose, "M4517-11: certificate was written to " + (storeLocation.ToString() + "/" + storeName).Quote() + ".");
    }

    private static void StoreCertificateToFile(CredentialParameters p, X509Certificate2 c)
    {
        // Derived from the same parameters that CheckExistingFile examined.
        string fileName = PfxProtectionService.DerivePfxFileName(p);
        // Only an IPasswordHandle that yields its plain text can protect the PFX; any other
        // password, including null, ends in NotSupportedException.
        if(p.Password is IPasswordHandle passwordHandle && passwordHandle.GetPlainText(out var plainText)) 
        {
            byte[] pfxBytes = c.Export(X509ContentType.Pfx,plainText);
            // FileMode.Create truncates an existing file, which CheckExistingFile permits only
            // when OverwriteExisting is set.
            using(Stream ostream = File.Open(fileName,FileMode.Create,FileAccess.ReadWrite)){
                ostream.Write(pfxBytes);
            }
                
            Trace(ShowVerbose, "M4427-03: PFX file " + fileName.Quote() + " was written.");
        }else
            throw new NotSupportedException("E4661-10: password unavailable.");
    }

    static void CheckExistingFile(CredentialParameters p)
    {
        // Store-based credentials have no file to collide with, so the check is skipped for them.
        if(!p.UseStore){
            string         filename = PfxProtectionService.DerivePfxFileName(p);
            
            // 检查是否授权覆盖一个已经存在的 PFX 文件
            if(File.Exists(filename)){
                if(!p.OverwriteExisting)
                    throw new InvalidOperationException("E4831-13: credential file "
                                                        + filename.Quote() + " already exists.");
                
                // Overwrites are logged regardless of the verbose trace setting.
                Trace(true, "M4831-12: overwriting " + filename.Quote() + ".");   
            }
        }
    }
    
    // 创建一个“增强密钥用法”扩展，该扩展对应给定的参数内容（“server” 和 “client” 有简写，其余按 OID 处理）
    static X509EnhancedKeyUsageExtension CreateEnhancedKeyUsageExtension(IEnumerable<string> arguments)
    {
        OidCollection oids = new OidCollection();
        // Each argument becomes one OID; strings other than the two shortcuts are passed to the
        // Oid constructor as given.
        foreach (string per in arguments)
        {
            // see: https://datatracker.ietf.org/doc/html/rfc3280 - the following keys are defined here:
            Oid oid = per switch
            {
                "server" => new Oid("1.3.6.1.5.5.7.3.1")
                // see: https://oidref.com/1.3.6.1.5.5.7.3.1
              , "client" => new Oid("1.3.6.1.5.5.7.3.2")
                // see: https://oidref.com/1.3.6.1.5.5.7.3.2
              , _ => new Oid(per)
            };

            oids.Add(oid);
        }

        return new X509EnhancedKeyUsageExtension(oids, critical: true);
    }
    
    /// <summary>
    /// Round-trips the certificate through an in-memory PFX protected by a one-time password and
    /// re-imports it with the Exportable flag, which the later PFX export in StoreCertificateToFile
    /// depends on.
    /// </summary>
    static X509Certificate2 MakeExportable(X509Certificate2 certificate)
    {
        byte[] tempPriv = new byte[64];
        // 64 random bytes, Base32-encoded, form the throw-away password used only for this round
        // trip.
        RandomNumberGenerator.Create().GetBytes(tempPriv);
        string tempPass = tempPriv.ToBase32();
        byte[] pfx = certificate.Export(X509ContentType.Pfx,tempPass);
            
        certificate = new X509Certificate2
            (pfx,tempPass,X509KeyStorageFlags.Exportable|X509KeyStorageFlags.PersistKeySet);
        return certificate;
    }
}
