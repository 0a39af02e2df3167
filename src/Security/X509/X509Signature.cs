/*
 * Turns a signable body into a signed certificate SEQUENCE of body, algorithm identifier and
 * signature BIT STRING.
 */
namespace Security.X509
{
	using System;
	using System.Net.Security;
	using System.Buffers.Binary;
	using System.Security.AccessControl;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;

	using global::Serialization.BER;

	using Security.Converters;
	using Security.Exceptions;
	using Security.Interfaces.Certificates;

	using Common;

	public static class X509Signature
	{
		public static BERNode Sign(this ICanBeSigned cbs, AsymmetricAlgorithm signerkey)
		{
			byte[] TBSEncoded = cbs.Content;
			// Content is read once and parsed back into a node, so the hashed bytes are exactly
			// the ones embedded as the first element.
			BERNode TBS = BERNode.Parse(TBSEncoded);

			var formatter = new AlgorithmConverter().ConvertToSignatureFormatter(cbs.SignatureAlgorithm);
			var name = new AlgorithmConverter().ConvertToHashAlgorithmName(cbs.SignatureAlgorithm);

			formatter.SetKey(signerkey);

			byte[] hash = null;
			if (name == "SHA256")
			{
				hash = SHA256.Create().ComputeHash(TBSEncoded);
			}
			else
			{
				// Only SHA-256 is handled; any other hash name from the converter ends in
				// NotSupportedException.
				throw new NotSupportedException("E4578-08: hash algorithm " + name.Quote() + " was not supported.");
			}

			formatter.SetHashAlgorithm(name);

			byte[] signature = formatter.CreateSignature(hash);

			// The outer algorithm identifier comes from the same SignatureAlgorithm as the one
			// inside the body, so the two match as X.509 requires.
			var signatureAlgorithm = new AlgorithmConverter().ConvertToAlgorithmIdentifier(cbs.SignatureAlgorithm);
			var signatureValue = BERNode.CreateBitString(signature);

			return BERNode.CreateSequence
			(
				TBS,
				signatureAlgorithm,
				signatureValue
			);
		}
	}
}
