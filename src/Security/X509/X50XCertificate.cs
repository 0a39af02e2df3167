/*
 * Defines the event arguments used for certificate validation, the default handler that accepts
 * only TLS results without policy errors, and the abstract certificate base type. The default
 * handler logs rejections but remembers the last error set for each certificate in a static cache,
 * so a rejection is logged again only when that certificate's errors change. The base class wraps
 * a native X509Certificate2, and CapiCertificate is the implementation returned by its factory
 * methods.
 */
namespace Security.X509
{
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using System.Net;
	using System.Net.Http;
	using System.Net.Security;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;

	using Common;

	using global::Serialization.BER;


	using Security.X500;
	using Security.Interfaces;
	using Security.Converters;
	using Security.Exceptions;
	using Security.Methods.Asymmetric;
	using Security.Methods.Signature;
	using Security.X509.Extensions;

	public class X50XValidationEventArgs
	{
		/// <summary>
		/// Left false unless a handler sets it; CheckCertificate returns this value.
		/// </summary>
		public bool Accepted;
		public X50XCertificate Certificate;
		public X509Certificate Native;
		public X509Chain Chain;
		public SslPolicyErrors PolicyErrors;
	}


	internal class X50XDefaultStandaloneValidation
	{
		public void ValidateCertificate(object sender, X50XValidationEventArgs args)
		{
			var cert = args.Native;

			// Runs before the acceptance check so that a successful result is also recorded, which
			// lets a later failure for the same certificate be reported.
			bool status = this.ReportCertificateStatus(cert, args.PolicyErrors);

			if (args.PolicyErrors == SslPolicyErrors.None)
			{
				args.Accepted = true;
				return;
			}

			// Rejections tied to an HttpWebRequest are logged with the request URI and host; any
			// other sender gets a shorter message.
			if (sender is HttpWebRequest request)
			{
				if (status == true)
				{
					Log.CreateDebug()
						.WithSeverity(LogSeverity.warning)
						.WithHeader("R2810-01: default validator did not accept certificate (" + GetTag(cert) + ").")
						.WithData("PolicyErrors: " + args.PolicyErrors.ToString())
						.WithData("RequestUri: " + request.RequestUri?.ToString())
						.WithData("Host: " + request.Host)
						.WithStackTrace()
						.Submit();
				}
			}
			else
			{
				if (status == true)
				{
					Log.Restraint("R2617-02: certificate {0} was not accepted [{1}] by [{2}].", args.Native.Subject.Quote(), args.PolicyErrors, sender);
				}
			}
		}


		/// <summary>
		/// The tag is the subject plus the first eight characters of the hash string, and it serves
		/// as the cache key.
		/// </summary>
		private static string GetTag(X509Certificate certificate) => certificate.Subject + ", " + certificate.GetCertHashString().Substring(0, 8);


		/// <summary>
		/// Returns true when the certificate has not been seen before or its error set differs from
		/// the stored one, and updates the cache in both cases.
		/// </summary>
		bool ReportCertificateStatus(X509Certificate certificate, SslPolicyErrors snew)
		{
			bool visit;

			lock (_statuscache)
			{
				string cert = GetTag(certificate);

				if (false == _statuscache.TryGetValue(cert, out SslPolicyErrors sold))
				{
					_statuscache.Add(cert, snew);
					visit = true;
				}
				else
				{
					if (sold != snew)
					{
						_statuscache[cert] = snew;
						visit = true;
					}
					else
					{
						visit = false;
					}
				}
			}

			return visit;
		}


		/// <summary>
		/// Static, so the cache is shared by all validator instances; access goes through the lock
		/// in ReportCertificateStatus.
		/// </summary>
		static Dictionary<string, SslPolicyErrors> _statuscache = new Dictionary<string, SslPolicyErrors>();
	}

	public abstract class X50XCertificate : ToBeSigned, IX509Certificate, ICertificate, IServiceProvider
	{
		public string UPN => Name;


		public string QualifiedName => Name;



		public virtual object NativeObject => Native;



		public virtual string DisplayName => Name;



		public virtual object Kind => null;
		public abstract object Algorithm { get; }
		public abstract string Name { get; }
		public abstract byte[]CertificateID { get; }
		public abstract AsymmetricAlgorithm PrivateKey { get; }
		public abstract X509Certificate2 Native { get; }
		public abstract string CertHashString { get; }
		public abstract bool IsValid { get; }
		public abstract bool IsSelfSigned { get; }

		public abstract void SetPrivateKey(AsymmetricAlgorithm alg);


		public static X50XCertificate Load(byte[] data)
		{
			return new CapiCertificate(data);
		}


		/// <summary>
		/// Only a native X509Certificate2 is accepted; any other object, including null, throws
		/// ArgumentException.
		/// </summary>
		public static X50XCertificate Create(object obj)
		{
			if (obj is X509Certificate2 native)
			{
				return new CapiCertificate(native);
			}
			else
			{
				throw new ArgumentException("E4279-05: no way to create [Certificate] from [" + obj + "].");
			}
		}

		#region IServiceProvider Members

		public object GetService(Type serviceType)
		{
			throw new NotImplementedException();
		}

		#endregion

		#region IX50XCertificate Members

		public Key[] Validate(IServiceProvider principal)
		{
			throw new NotImplementedException();
		}

		#endregion


		/// <summary>
		/// Returns the raw encoded bytes of the wrapped native certificate.
		/// </summary>
		public byte[] GetBytes()
		{
			return this.Native.RawData;
		}




		protected X50XCertificate()
		{
		}
	}
}
