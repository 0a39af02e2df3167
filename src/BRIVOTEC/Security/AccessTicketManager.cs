/*
 * Serializes, signs and verifies contingent access tickets in BER. A ticket is a sequence of six
 * signed fields (version 1, contingent name, user name, user key, creation time, set of group
 * names) followed by a set of signatures. Signing and validation both append a signature's key
 * identifier, type and time to those six fields before signing. RSA with PKCS#1 v1.5 or ECDSA,
 * both over SHA-256, is chosen from the certificate's key algorithm OID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Common;

using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Exceptions;

using Serialization.BER;

namespace BRIVOTEC.Security
{
	public class AccessTicketManager
	{
		public static readonly ObjectIdentifier RSA = ObjectIdentifier.Parse("1 2 840 113549 1 1 1");
		public static readonly ObjectIdentifier EC  = ObjectIdentifier.Parse("1.2.840.10045.2.1");

		public static byte[] EncodeTicket(IContingentAccessTicket ticket)
		{
			BERNode bnode = BERNode.CreateSequence();
			bnode.Nodes.AddRange(GetTicketTbs(ticket));
			BERNode bsign = BERNode.CreateSetOf(ticket.Signatures.Select(EncodeSignature).ToArray());	

			bnode.Nodes.Add(bsign);
			
			return bnode.GetOuterBytes();
		}

		/// <summary>
		/// Fields are read by position, so the layout must match EncodeTicket; node 0, the version
		/// integer, is not read.
		/// </summary>
		public static IContingentAccessTicket DecodeTicket(byte[] content, Func<string, X509Certificate2> certlookup = null, X509Certificate2 clientcert = null)
		{
			BERNode node = BERNode.Parse(content);
			
			ContingentAccessTicket ticket = new ContingentAccessTicket();
			ticket.ContingentName    = node.Nodes[1].GetUTF8String();
			ticket.UserName   = node.Nodes[2].GetUTF8String();
			ticket.UserKey    = new RawPublicKeyInfo(node.Nodes[3].GetOuterBytes());
			ticket.CreatedTime        = node.Nodes[4].GetGeneralizedTime();
			ticket.GroupNames = DecodeSefOf(node.Nodes[5], static n => n.GetUTF8String());
			ticket.Signatures = DecodeSefOf(node.Nodes[6], DecodeSignature);
			// SHA-256 of the entire encoded input, signatures included, so any byte difference
			// gives a different key.
			ticket.TicketKey  = content.ToSHA256();
			
			if (certlookup != null)
				ticket.ValidateSignatures(certlookup);

			// An explicit clientcert wins; otherwise the certificate is found by the user key's
			// identifier, and it stays unset when neither argument is given.
			if (clientcert != null)
				ticket.ClientCertificate = clientcert;
			else if (certlookup != null)
				ticket.ClientCertificate = certlookup(ticket.UserKey.KeyIdentifier);
			
			return ticket;
		}

		/// <summary>
		/// Signs with the certificate's private key, hashing with SHA-256; ECDSA output is in the
		/// IEEE P1363 format that ECDsa.SignData produces by default.
		/// </summary>
		public static byte[] ComputeSignature(byte[] tbs, X509Certificate2 cert)
		{
			byte[] signature;
			ObjectIdentifier keyoid = ObjectIdentifier.Parse(cert.GetKeyAlgorithm());

			if (keyoid == RSA)
			{
				using (RSA privkey = cert.GetRSAPrivateKey())
					signature = privkey.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			}
			else if (keyoid == EC)
			{
				using (ECDsa privkey = cert.GetECDsaPrivateKey())
					signature = privkey.SignData(tbs, HashAlgorithmName.SHA256);
			}
			else
				throw new NotSupportedException("E4761-11: asymmetric key algorithm " + keyoid + " was not supported.");
			
			return signature;
		}

		/// <summary>
		/// The signed bytes come from a sequence of the first six ticket nodes plus this
		/// signature's key identifier, type 1 and timestamp, so the signer's identity and time are
		/// covered by the signature.
		/// </summary>
		public static AccessTicketSignature SignTicket(
			IEnumerable<BERNode> tbsticket, X509Certificate2 cert, DateTime ts)
		{
			AccessTicketSignature signature = new AccessTicketSignature();
			signature.KeyIdentifier	= CubeNetSecurityConverter.GetKeyIdentifier(cert);
			signature.SignatureType = 0x01;
			signature.SignatureTime  = ts;

			BERNode signature_tbs = BERNode.CreateSequence(
				tbsticket.Take(6).Concat(GetSignatureTbs(signature)).ToArray());
			
			signature.VerifyData = ComputeSignature(signature_tbs.Value, cert);

			return signature;
		}
		
		/// <summary>
		/// Rebuilds the sequence SignTicket signed, but from every node in tbsticket, so callers
		/// must pass exactly the six ticket fields for the bytes to match. The signer is looked up
		/// by the Base32 form of the key identifier; a missing lookup or an unknown signer throws
		/// instead of returning false.
		/// </summary>
		public static bool ValidateSignature(
			IEnumerable<BERNode> tbsticket,
			AccessTicketSignature s, 
			Func<string, X509Certificate2> certlookup)
		{
			if (certlookup == null)
				throw new ArgumentException("E4761-16: certificate lookup unavailable.");

			BERNode tbsticket2 = BERNode.CreateSequence();
			tbsticket2.Nodes.AddRange(tbsticket);
			tbsticket2.Nodes.AddRange(GetSignatureTbs(s));

			bool verified;
			ObjectIdentifier keyoid;

			byte[] tbs_data = tbsticket2.Value;
			string tkid     = s.KeyIdentifier.ToBase32();
			X509Certificate2 trustcert = certlookup(tkid);
			
			if (trustcert != null)
			{
				keyoid = ObjectIdentifier.Parse(trustcert.GetKeyAlgorithm());
				if (keyoid == RSA)
				{
					using (RSA pubkey = trustcert.GetRSAPublicKey())
						verified = pubkey.VerifyData(tbs_data, s.VerifyData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
				else if (keyoid == EC)
				{
					using (ECDsa pubkey = trustcert.GetECDsaPublicKey())
						verified = pubkey.VerifyData(tbs_data, s.VerifyData, HashAlgorithmName.SHA256);
				}
				else
					throw new NotSupportedException("E4761-14: asymmetric key algorithm " + keyoid + " was not supported.");
			}
			else
				throw new AccessTicketException("E4761-13: CUBE access-ticket signer " + tkid + " unavailable.", null);

			return verified;
		}

		public static IEnumerable<BERNode> GetTicketTbs(IContingentAccessTicket ticket)
		{
			var list = new List<BERNode>()
			{
				BERNode.CreateSignedInteger(0x01),
				BERNode.CreateUTF8String(ticket.ContingentName),
				BERNode.CreateUTF8String(ticket.UserName),
				BERNode.Parse(ticket.UserKey.Encoded),
				BERNode.CreateGeneralizedTime(ticket.CreatedTime),
				BERNode.CreateSetOf(ticket.GroupNames.Select(g => BERNode.CreateUTF8String(g)).ToArray())
			};
			return list;
		}

		/// <summary>
		/// Deferred iterator: the three nodes are built from the signature's current values each
		/// time it is enumerated.
		/// </summary>
		public static IEnumerable<BERNode> GetSignatureTbs(AccessTicketSignature signature)
		{
			yield return BERNode.CreateOctetString(signature.KeyIdentifier);
			yield return BERNode.CreateSignedInteger(signature.SignatureType);
			yield return BERNode.CreateGeneralizedTime(signature.SignatureTime);
		}

		/// <summary>
		/// Layout is key identifier, type, time, then the signature bytes; DecodeSignature reads
		/// the same four positions.
		/// </summary>
		public static BERNode EncodeSignature(AccessTicketSignature signature)
		{
			BERNode cont = BERNode.CreateSequence(GetSignatureTbs(signature).ToArray());			
			cont.Nodes.Add(BERNode.CreateOctetString(signature.VerifyData));
			
			return cont;
		}

		static AccessTicketSignature DecodeSignature(BERNode node)
		{
			var nodes = node.Nodes;
			var signature = 
				new AccessTicketSignature()
				{
					KeyIdentifier  = nodes[0].Value,
					SignatureType  = nodes[1].GetInt32(),
					SignatureTime  = nodes[2].GetGeneralizedTime(),
					VerifyData     = nodes[3].Value
				};
			return signature;
		}

		/// <summary>
		/// Maps each child node of a BER set to an element, keeping node order.
		/// </summary>
		static E[] DecodeSefOf<E>(BERNode cont, Func<BERNode, E> conv)
		{
			return cont.Nodes.Select(conv).ToArray();
		}
	}
}
