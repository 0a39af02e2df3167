/*
 * Reports the implementation, key size and key-exchange algorithm of an asymmetric key, taking the
 * RSA private key when given a certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using System;

namespace DORLERIA.Security
	{
	public static class PrivateKeyUtility
		{
		/// <summary>
		/// Reveals information that is part of a private key.
		/// </summary>
		public static Data.SecurityKeyProviderInfo GetKeyInfo(object argument)
			{
			Data.SecurityKeyProviderInfo info = new Data.SecurityKeyProviderInfo();
			if(argument is X509Certificate2 cert)
				{
				// A certificate without an RSA private key leaves argument null, so an empty info
				// object comes back.
				argument = cert.GetRSAPrivateKey();
				}
			if(argument is AsymmetricAlgorithm aal)
				{
				info.Implementation = aal.GetType().FullName;
				info.KeySize = aal.KeySize;
				info.KeyExchange = aal.KeyExchangeAlgorithm;
				if(aal is RSA rsa)
					{
					try
						{
						// A trial signature shows the private key is usable; on failure
						// HasPrivateKey keeps its default and a warning is logged.
						rsa.SignHash("".ToSHA256(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
						info.HasPrivateKey = true;
						}
					catch(Exception x)
						{
						Log.CreateWarning()
							.WithHeader("W5125-10: private key access error:")
							.WithExceptionData(x)
							.Submit();
						}
					}
				}
			return info;
			}
		public static string GetKeyInfoString(object argument) => ObjectDebugFormatter.ToDebugString(GetKeyInfo(argument));
		}
	}
