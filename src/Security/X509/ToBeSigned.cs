/*
 * Collects the fields of a certificate body to be signed and encodes them as a BER SEQUENCE in
 * X.509 order: version, serial number, signature algorithm, issuer, validity, subject, public key
 * info and, if any, extensions. Validate runs first on every encoding and rejects the body if any
 * settable property is null. Content returns the encoded bytes, which X509Signature.Sign hashes
 * and embeds, so every settable property, KeyInfo included, must be assigned before signing.
 */
namespace Security.X509
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;

	using Common;
	using global::Serialization.BER;

	using Security.X500;
	using Security.Methods;
	using Security.Converters;
	using Security.Interfaces.Certificates;
	using Security.X509.Extensions;
	using Security.Exceptions;

	public class ToBeSigned : ICanBeSigned
	{
		public ToBeSigned()
		{
			_extensions = new List<ICertificateExtension>();
			// A version value of 2 is the encoding of an X.509 version 3 certificate, the version
			// that allows extensions.
			this.Version = 2;
		}


		#region ICanBeSigned Members

		byte[] ICanBeSigned.Content
		{
			get
			{
				return this.ToNode().GetOuterBytes();
			}
		}

		#endregion


		public int? Version
		{
			get;
			set;
		}


		public byte[] SerialNumber
		{
			get;
			set;
		}


		public SignatureMethod SignatureAlgorithm
		{
			get;
			set;
		}


		public DistinguishedName Issuer
		{
			get;
			set;
		}


		public DateTime? NotBefore
		{
			get;
			set;
		}


		public DateTime? NotAfter
		{
			get;
			set;
		}


		public DistinguishedName Subject
		{
			get;
			set;
		}


		public PublicKeyInfo KeyInfo
		{
			get;
			set;
		}


		public IList<ICertificateExtension> Extensions
		{
			get
			{
				return _extensions;
			}
		}


		public string KeyID
		{
			get
			{
				return this.GetKeyIdentifier();
			}
		}


		public void Validate()
		{
			List<Exception> exceptions = new List<Exception>();
			// Reflection covers every public property with a setter, including ones a derived
			// class adds; Extensions and KeyID have no setter and are skipped. All missing ones
			// are gathered so a single AggregateException names each of them.
			foreach (var p in this.GetType().GetProperties())
			{
				if (null != p.SetMethod)
				{
					object v = p.GetValue(this);
					if (null == v)
					{
						exceptions.Add
						(
							new CertificateElementMissingException("certificate property " + p.Name.Quote() + " is not set.")
						);
					}
				}
			}
			if (exceptions.Any()) throw new AggregateException("certificate validation failed.", exceptions);
		}

		public BERNode ToNode()
		{
			this.Validate();

			BERNode ret = BERNode.CreateSequence();

			ret.Nodes.Add
			(
				BERNode.CreateContextSpecific(0,
					BERNode.CreateSignedInteger(this.Version.Value)
				)
			);

			ret.Nodes.Add
			(
				BERNode.CreateUnsignedInteger(this.SerialNumber)
			);

			ret.Nodes.Add
			(
				new AlgorithmConverter().ConvertToAlgorithmIdentifier(this.SignatureAlgorithm)
			);

			ret.Nodes.Add
			(
				this.Issuer.ToNode()
			);

			BERNode times = BERNode.CreateSequence();

			// Each time is encoded as UTCTime for the years 1950 to 2049 and as GeneralizedTime
			// outside them, as RFC 5280 requires, since a two-digit year cannot hold them.
			times.Nodes.Add(CreateTime(this.NotBefore.Value));
			times.Nodes.Add(CreateTime(this.NotAfter.Value));

			ret.Nodes.Add(times);

			ret.Nodes.Add
			(
				this.Subject.ToNode()
			);

			ret.Nodes.Add
			(
				this.KeyInfo.ToNode()
			);

			// An empty extension list leaves out the [3] element entirely instead of writing an
			// empty SEQUENCE.
			if (_extensions.Count > 0)
			{
				var children = BERNode.CreateSequence
				(
					_extensions
						.Select(e => e.ToNode())
						.ToArray()
				);

				ret.Nodes.Add
				(
					BERNode.CreateContextSpecific(3, children)
				);
			}

			return ret;
		}


		#region Implementation
		/// <summary>
		/// Returns null when no KeyInfo is set; otherwise the Base32 text of the key info's KeyID.
		/// </summary>
		protected virtual string GetKeyIdentifier()
		{
			if (this.KeyInfo != null)
			{
				return this.KeyInfo.KeyID.ToBase32();
			}
			return null;
		}

		static BERNode CreateTime(DateTime t)
		{
			return (t.Year < 1950 || t.Year >= 2050) ? BERNode.CreateGeneralizedTime(t) : BERNode.CreateUTCTime(t);
		}

		private List<ICertificateExtension> _extensions;
		#endregion
	}
}
