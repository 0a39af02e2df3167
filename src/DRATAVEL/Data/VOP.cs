using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using DRATAVEL.Exceptions;

namespace DRATAVEL.Data
{
   /// <summary>
   /// DTO class corresponing to the CUBEs authentication request element.
   /// </summary>
   public class AuthenticationRequest
   {
      /// <summary>
      /// Gets or sets the identifier of the authentication protocol.
      /// </summary>
      public string ProtocolIdentifier;
      /// <summary>
      /// Gets or sets the authentication data.
      /// </summary>
      public byte[] Data;
   }
   /// <summary>
   /// DTO class corresponing to the CUBEs authentication response element.
   /// </summary>
   public class AuthenticationResponse
   {
      /// <summary>
      /// Gets or sets the authentication data.
      /// </summary>
      public byte[] Data;
   }

#pragma warning disable 649
   /// <summary>
   /// Represents the JSON authentication token provided by the 
   /// authentication switch.
   /// </summary>
   public class AuthTokenData
   {
      /// <summary>
      /// Gets or sets the access token.
      /// </summary>
      public string AccessToken;
      /// <summary>
      /// Gets or sets the lifetime of the access token.
      /// </summary>
      public int ExpiresIn;
   }

   /// <summary>
   /// Represents the parameters of a certificate.
   /// </summary>
   public class CertificateParameters
   {
      /// <summary>
      /// Gets or sets the key identifier.
      /// </summary>
      public string KeyIdentifier;
      /// <summary>
      /// Gets or sets the certificate type.
      /// </summary>
      public string CertificateType;
      /// <summary>
      /// Gets or sets the key of the certificate content.
      /// </summary>
      public byte[] CertificateContentKey;
      /// <summary>
      /// Gets or sets the certificate content.
      /// </summary>
      public byte[] CertificateContent;
      /// <summary>
      /// Gets or sets the user name.
      /// </summary>
      public string UserName;
      /// <summary>
      /// Gets or sets the public key information.
      /// </summary>
      public byte[] PublicKeyInfo;
      /// <summary>
      /// Gets or sets the algorithm OID.
      /// </summary>
      public string AlgorithmOID;
      /// <summary>
      /// Gets or sets the key size in bits.
      /// </summary>
      public int KeyBitSize;
      /// <summary>
      /// Gets or sets a value that indicates whether the name is trusted.
      /// </summary>
      public bool IsTrustedName;
   }

   /// <summary>
   /// Represents the parameters sent by a server as part of the 
   /// authentication request sent to the authentication switch.
   /// </summary>
   public class AuthRequestParameters : CertificateParameters
   {
      /// <summary>
      /// Gets the IP address of the originating client.
      /// </summary>
      public string ClientIP;

   }
#pragma warning restore 649
}
