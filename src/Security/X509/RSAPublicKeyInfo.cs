/*
 * Describes an RSA public key as modulus and exponent bytes, filled from an encoded key, from an
 * RSA object or through the setters. Key builds an RSACryptoServiceProvider lazily from the
 * current values, and each setter calls InvalidateKey so a provider built from old values is
 * dropped. EncodePublicKey writes the two numbers as a SEQUENCE wrapped in a BIT STRING.
 */
namespace Security.X509
{
	using System;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;

	using Security.X500;
	using Security.Methods;
	using Security.Methods.Asymmetric;

	using global::Serialization.BER;
	using Common;
	using Security.Exceptions;

	public class RSAPublicKeyInfo : PublicKeyInfo
	{
		public RSAPublicKeyInfo()
		{
			this.InvalidateKey();
		}


		public RSAPublicKeyInfo(byte[] content) : this()
		{
			// The content must be a SEQUENCE whose first child is the modulus and second the
			// exponent, the layout Encode writes.
			this.Decode(content);
		}


		public RSAPublicKeyInfo(RSA rsa) : this()
		{
			// Passing false exports only the public parameters.
			var parms = rsa.ExportParameters(false);
			this.PublicExponent = parms.Exponent;
			this.Modulus = parms.Modulus;
		}


		public override AsymmetricMethod Algorithm
		{
			get
			{
				return _algorithm;
			}
		}

		public byte[] Modulus
		{
			get
			{
				return _modulus;
			}

			set
			{
				_modulus = value;
				InvalidateKey();
			}
		}


		public byte[] PublicExponent
		{
			get
			{
				return _exponent;
			}

			set
			{
				_exponent = value;
				InvalidateKey();
			}
		}


		public override AsymmetricAlgorithm Key
		{
			get
			{
				return _key.Value;
			}
		}


		Lazy<AsymmetricAlgorithm> _key;

		static readonly AsymmetricMethod _algorithm = new RSAPublicKey();


		byte[] _exponent;
		byte[] _modulus;


		private void InvalidateKey()
		{
			// The lazy value should either be virgin (i.e. not invoked yet) or invoked.
			// Here, we replace it with a fresh one.

			if (_key == null || _key.IsValueCreated)
			{
				_key = new Lazy<AsymmetricAlgorithm>(this.ValidateKey);
			}
		}


		private AsymmetricAlgorithm ValidateKey()
		{
			var parameters = new RSAParameters
			{
				Modulus = Modulus,
				Exponent = PublicExponent,
			};

			var provider = new RSACryptoServiceProvider();
			provider.ImportParameters(parameters);
			return provider;
		}


		protected override BERNode EncodePublicKey()
		{
			return BERNode.CreateBitString(Encode().GetOuterBytes());
		}


		private void Decode(byte[] content)
		{
			var top = BERNode.Parse(content);
			this.Modulus = top.Nodes[0].GetUnsignedInteger();
			this.PublicExponent = top.Nodes[1].GetUnsignedInteger();
		}


		private BERNode Encode()
		{
			return BERNode.CreateSequence
			(
				BERNode.CreateUnsignedInteger(Modulus),
				BERNode.CreateUnsignedInteger(PublicExponent)
			);
		}
	}
}
