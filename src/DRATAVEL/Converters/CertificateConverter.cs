using System;
using System.Security.Cryptography.X509Certificates;
using Common;
using DRATAVEL.Data;
using Security.Context;
using Security.X509;

namespace DRATAVEL.Converters
{
   /// <summary>
   /// Fills the certificate parameters that the repository database registers for a
   /// certificate: key identifier, content and content key, type, public key and user name.
   /// </summary>
   public static class CertificateConverter
   {
      /// <summary>
      /// The certificate type the repository stores and looks up X.509 certificates under.
      /// </summary>
      public const string X509CertificateType = "X.509";

      public static CertificateParameters GetCertificateParameters(X509Certificate2 certificate)
      {
         return PopulateCertificateParameters(certificate, new CertificateParameters());
      }

      public static CertificateParameters GetCertificateParameters(ISecurityContext security)
      {
         return PopulateCertificateParameters(security, new CertificateParameters());
      }

      /// <summary>
      /// Takes everything from the certificate; the user name is qualified by the key identifier
      /// when the certificate is self-signed.
      /// </summary>
      public static T PopulateCertificateParameters<T>(X509Certificate2 certificate, T parameters) where T : CertificateParameters
      {
         var content = certificate.RawData;

         parameters.KeyIdentifier = certificate.GetKeyIdentifier().ToBase32();
         parameters.CertificateType = X509CertificateType;
         parameters.CertificateContent = content;
         parameters.CertificateContentKey = content.ToSHA256();
         parameters.PublicKeyInfo = certificate.PublicKey.ExportSubjectPublicKeyInfo();
         parameters.AlgorithmOID = certificate.PublicKey.Oid.Value;
         parameters.KeyBitSize = GetKeyBitSize(certificate);
         parameters.UserName = certificate.GetQualifiedUserName();
         return parameters;
      }

      /// <summary>
      /// Takes the key identifier, user name and name trust of the security context, the rest
      /// from its end certificate.
      /// </summary>
      public static T PopulateCertificateParameters<T>(ISecurityContext security, T parameters) where T : CertificateParameters
      {
         PopulateCertificateParameters(security.EndCertificate, parameters);
         parameters.KeyIdentifier = security.KeyIdentifier;
         parameters.UserName = security.UserName;
         parameters.IsTrustedName = security.IsTrustedName;
         return parameters;
      }

      private static int GetKeyBitSize(X509Certificate2 certificate)
      {
         using (var rsa = certificate.GetRSAPublicKey())
         {
            if (rsa != null) return rsa.KeySize;
         }
         using (var ecdsa = certificate.GetECDsaPublicKey())
         {
            if (ecdsa != null) return ecdsa.KeySize;
         }
         using (var dsa = certificate.GetDSAPublicKey())
         {
            return dsa?.KeySize ?? 0;
         }
      }
   }
}
