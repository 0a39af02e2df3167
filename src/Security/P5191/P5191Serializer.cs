/*
 * Converts PDUs, protected content and certificate data to and from BER, and builds the byte
 * string that is signed. Encoders append optional parts only when they are not null. Decoders walk
 * the child nodes with a state number that fixes the allowed order and rejects extra elements.
 * EncodeTBS is only encoded, so both peers must build it from the same fields for signatures to
 * match.
 */
using Common;
using Security.P5191.Data;
using Serialization.BER;
using System;
using System.Diagnostics;
using System.Linq;

namespace Security.P5191
{
	internal static class P5191Serializer
	{
		/// <summary>
		/// Conditional("DEBUG") removes calls in non-debug builds, so their arguments are not
		/// evaluated there either.
		/// </summary>
		[Conditional("DEBUG")]
		private static void TracePDU(bool condition, BERNode root, object obj, string mtag)
		{
			if (condition) { Log.Create(LogSeverity.network).WithHeader($"M5191-10: encoded PDU [{mtag}]:").WithData(root.ToPrettyString()).WithFormattedData(obj).Submit(); }
		}

		public static byte[] EncodePDU(P5191DU pdu)
		{
			// The message type is always the first child, which is the position DecodePDU reads it
			// from.
			var root = BERNode.CreateSequence(BERNode.CreateSignedInteger((int)pdu.TypeID));

			var cs0 = pdu.pubkey;
			if (cs0 != null) { root.Nodes.Add(BERNode.CreateOctetString(cs0, UniversalTags.CS0P)); }

			var cs1 = pdu.content;
			if (cs1 != null) { root.Nodes.Add(BERNode.CreateOctetString(cs1, UniversalTags.CS1P)); }

			return root.GetOuterBytes();
		}

		public static P5191DU DecodePDU(byte[] content)
		{
			var rval = new P5191DU();

			// State is the next expected field: 1 type, 2 optional pubkey, 3 content, 4 nothing
			// more. A node not taken in one state is retried in the next. For example, children
			// [type, CS1P] go through state 1, fail the tag check in 2, and are taken as content
			// in 3. The children [type, CS0P] decode with content left null.
			int state = 1;
			foreach (var node in BERNode.Parse(content).Nodes)
			{
				var handled = false;
				while (!handled)
				{
					switch (state)
					{
						case 1:
							state = 2;
							rval.TypeID = (MessageType)node.GetInt32();
							handled = true;
							break;

						case 2:
							state = 3;
							if (node.Tag == UniversalTags.CS0P) { rval.pubkey = node.Value; handled = true; }
							break;

						case 3:
							state = 4;
							if (node.Tag == UniversalTags.CS1P) { rval.content = node.Value; handled = true; break; }
							// Anything other than content in this slot throws, so a second pubkey
							// or unknown element is refused.
							throw new ApplicationException($"E5191-07: unexpected element {node.Tag}.");

						case 4:
							throw new ApplicationException($"E5191-08: unexpected element {node.Tag}.");

					}
				}
			}

			return rval;
		}

		public static byte[] EncodeProtectedContent(ProtectedContent pc)
		{
			var root = BERNode.CreateSequence();

			var nonce = pc.Nonce;
			// The decoder demands a nonce as the first child, so content encoded without one
			// cannot be read back.
			if (nonce != null) { root.Nodes.Add(BERNode.CreateOctetString(nonce)); }

			var certdata = pc.Certificate;
			if (certdata != null) { root.Nodes.Add(BERNode.CreateContextSpecific(0, EncodeCertificateData(certdata))); }

			var signature = pc.SignatureData;
			if (signature != null) { root.Nodes.Add(BERNode.CreateOctetString(signature)); }

			return root.GetOuterBytes();
		}

		public static ProtectedContent DecodeProtectedContent(byte[] content)
		{
			var rval = new ProtectedContent();

			// Nonce comes first; the certificate is optional and a non-CS0C node falls through to
			// state 3. State 3 accepts any node but keeps it only when it is an OCTET STRING, and
			// any fourth node throws. For example, [nonce, signature] decodes with Certificate
			// null.
			int state = 1;
			foreach (var node in BERNode.Parse(content).Nodes)
			{
				var handled = false;
				while (!handled)
				{
					switch (state)
					{
						case 1:
							state = 2;
							if (node.Tag == UniversalTags.OCTET_STRING) { rval.Nonce = node.Value; handled = true; break; }
							throw new ApplicationException("E5191-15: expected nonce");

						case 2:
							state = 3;
							if (node.Tag == UniversalTags.CS0C) { rval.Certificate = DecodeCertificateData(node.Nodes.First()); handled = true; }
							break;

						case 3:
							state = 4;
							if (node.Tag == UniversalTags.OCTET_STRING) { rval.SignatureData = node.Value; }
							handled = true;
							break;

						default:
							throw new ApplicationException($"E5191-16: unexpected {node.Tag}.");
					}
				}
			}

			return rval;
		}

		/// <summary>
		/// Fields are read by position in the order EncodeCertificateData writes them; fewer than
		/// five children fails. Ticks come back with Kind Utc, so a stored tick count of 0 decodes
		/// to default(DateTime) and is then rejected by ValidateTimestamp on import.
		/// </summary>
		private static CertificateData DecodeCertificateData(BERNode root)
		{
			return new CertificateData()
			{
				CertFormat = (CertificateFormat)root.Nodes[0].GetInt32(),
				CertData = root.Nodes[1].Value,
				NetworkName = root.Nodes[2].GetUTF8String(),
				Timestamp = new DateTime(root.Nodes[3].GetInt64(), DateTimeKind.Utc),
				Verifier = root.Nodes[4].Value
			};
		}

		private static BERNode EncodeCertificateData(CertificateData cdata)
		{
			var rval = BERNode.CreateSequence();
			rval.Nodes.Add(BERNode.CreateSignedInteger((int)cdata.CertFormat));
			rval.Nodes.Add(BERNode.CreateOctetString(cdata.CertData));
			rval.Nodes.Add(BERNode.CreateUTF8String(cdata.NetworkName));
			// Ticks are 100 ns units since year 1. DateTimeKind is not written; decoding
			// reattaches it as UTC.
			rval.Nodes.Add(BERNode.CreateSignedInteger(cdata.Timestamp.Ticks));
			rval.Nodes.Add(BERNode.CreateOctetString(cdata.Verifier));
			return rval;
		}


		/// <summary>
		/// Only values 1 to 5 of the loop add anything, giving context tags [1] to [5] in fixed
		/// order. A null pubkey, nonce or certificate is left out rather than written empty. The
		/// PDU content and the protected nonce and signature are not part of these signed bytes.
		/// </summary>
		public static byte[] EncodeTBS(P5191DU pdu, ProtectedContent pc, byte[] skid, byte[] nonceH, byte[] nonceC)
		{
			var root = BERNode.CreateSequence();

			foreach (var i in Enumerable.Range(1, 10))
			{
				switch (i)
				{
					case 1:
						var tag0 = new Tag(TagClass.CONTEXT, false, i);
						root.Nodes.Add(BERNode.CreateSignedInteger((int)pdu.TypeID, tag0));
						break;
					case 2:
						var cs0 = pdu.pubkey;
						if (cs0 != null)
						{
							var tag1 = new Tag(TagClass.CONTEXT, false, i);
							root.Nodes.Add(BERNode.CreateOctetString(cs0, tag1));
						}
						break;
					case 3:
						if (nonceH != null)
						{
							var tag2 = new Tag(TagClass.CONTEXT, false, i);
							root.Nodes.Add(BERNode.CreateOctetString(nonceH, tag2));
						}
						break;
					case 4:
						if (nonceC != null)
						{
							var tag3 = new Tag(TagClass.CONTEXT, false, i);
							root.Nodes.Add(BERNode.CreateOctetString(nonceC, tag3));
						}
						break;
					case 5:
						var cs1 = pc.Certificate;
						if (cs1 != null)
						{
							// Only the certificate element is marked constructed, because it wraps
							// the nested certificate SEQUENCE instead of raw bytes.
							var tag4 = new Tag(TagClass.CONTEXT, true, i);
							root.Nodes.Add(new BERNode(tag4).WithNode(EncodeCertificateData(cs1)));
						}
						break;
				}
			}

			// skid always closes the sequence as an untagged OCTET STRING, after whichever tagged
			// fields were present.
			root.Nodes.Add(BERNode.CreateOctetString(skid));

			return root.GetOuterBytes();
		}
	}
}
