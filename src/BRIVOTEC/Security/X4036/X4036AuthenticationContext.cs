/*
 * Runs a four-message key exchange and derives session keys from it. The client opens with its
 * public key and a 32-byte random value. The server answers with its key and a random value
 * encrypted to the client; the client returns its own value encrypted to the server; the server
 * replies with a bare ticket. Both sides write the three random values into _sdata in the same
 * order, and their SHA-256 becomes the session secret behind DeriveSessionKey.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Common;
using Serialization.BER;
using BRIVOTEC.Security.Abstract;

namespace BRIVOTEC.Security.X4036
{
	class X4036AuthenticationContext : IAuthenticationContext
	{
		/// <summary>
		/// Transcript of exchanged random values; both sides must write identical bytes in
		/// identical order or their session keys differ.
		/// </summary>
		readonly MemoryStream _sdata;
		/// <summary>
		/// Computed once on first use; Lazy caches a thrown exception, so reading it before
		/// authentication makes every later key derivation fail as well.
		/// </summary>
		readonly Lazy<byte[]> _sessionsecret;
		
		object _otherkey;
		
		public bool Client { get; }

		public bool IsAuthenticated { get; private set; }
		public Exception Error { get; private set; }

		protected ISecurityProvider Security { get; }
		byte[] SessionSecret => _sessionsecret.Value;
		
		readonly int _sequence;
		
		protected object Key { get; }

		public X4036AuthenticationContext(ISecurityProvider sp, bool client, object key = null)
		{
			_sequence = ObjectNumberFactory.GetNextID();
			
			Security = sp ?? throw new ArgumentNullException(nameof(sp));
			Key = key ?? Security.DefaultKey;
			Client = client;

			_sdata = new MemoryStream();
			_sessionsecret = new Lazy<byte[]>(ValidateSessionSecret);
		}

		public override string ToString() => GetType().Name + "(" + _sequence + ")";

		[System.Diagnostics.Conditional("VERBOSE")]
		protected void Trace(string message)
			=> Log.CreateDebug()
			.WithHeader("[{0,-30}] {1}", this, message)
			.Submit();

		protected void Trace(bool condition, string message)
		{
			if (condition)
				Log.CreateDebug()
				.WithHeader("[{0,-30}] {1}", this, message)
				.Submit();
		}

		/// <summary>
		/// Each call consumes the peer's last message and returns the next one, and the client's
		/// final call with the ticket returns null. The server counts as authenticated on sending
		/// the ticket, the client on receiving it; an unknown kind throws ArgumentException.
		/// </summary>
		public byte[] Transact(byte[] message)
		{
			if (message == null)
			{
				// Client
				if (Client)
					message = CreateCommitment();
				else
					throw new ArgumentException("E4055-25: server authentication expected argument.");
			}
			else
			{
				APDU apdu = DecodePDU(message);
				if (apdu != null)
				{
					switch (apdu.Kind)
					{
						case "commitment":
							message = EncodePDU(CreateChallenge(apdu));
							break;

						case "challenge":
							message = EncodePDU(CreateResponse(apdu));
							break;

						case "response":
							message = EncodePDU(CreateTicket(apdu));
							IsAuthenticated = true;
							break;

						case "ticket":
							message = null;
							IsAuthenticated = true;
							break;

						default:
							DecodeCheck(false);
							break;
					}
				}
			}

			return message;
		}

		/// <summary>
		/// SHA-256 of the session secret followed by the tweak; a null tweak hashes the secret
		/// alone.
		/// </summary>
		public byte[] DeriveSessionKey(byte[] tweak)
		{
			return SessionSecret.Concat(tweak ?? new byte[0]).ToSHA256();
		}

		// Client
		byte[] CreateCommitment()
		{
			APDU apdu = new APDU();

			apdu.Kind  = "commitment";
			apdu.PublicKey = Security.Encode(Key, SecurityFormat.SubjectPublicKey);
			apdu.RV    = CreateRandom(32);

			// Client transcript order is its commitment value, the decrypted server value, then
			// its response value.
			_sdata.Write(apdu.RV);

			return EncodePDU(apdu);
		}

		// Server
		APDU CreateChallenge(APDU commitment)
		{
			_otherkey = Security.Load(commitment.PublicKey, null);

			byte[] response = CreateRandom(32);

			// Commitment value first, then the server's own, matching the order in which the
			// client writes r1 after its commitment.
			_sdata.Write(commitment.RV);
			_sdata.Write(response);

			return new APDU()
			{
				Kind = "challenge",
				PublicKey = Security.Encode(Key, SecurityFormat.SubjectPublicKey),
				RV   = Security.Encrypt(_otherkey, response, null)
			};
		}

		// Client
		APDU CreateResponse(APDU challenge)
		{
			_otherkey  = Security.Load(challenge.PublicKey, null);

			// r1 is the server's random value, which only this side's private key can recover.
			byte[] r1  = Security.Decrypt(Key, challenge.RV, null);
			byte[] r2  = CreateRandom(32);

			_sdata.Write(r1);
			_sdata.Write(r2);

			return new APDU()
			{
				Kind  = "response",
				RV    = Security.Encrypt(_otherkey, r2, null)
			};
		}

		// Server
		APDU CreateTicket(APDU response)
		{
			byte[] r2  = Security.Decrypt(Key, response.RV, null);

			// Third transcript entry; the server now holds the same three values as the client.
			_sdata.Write(r2);

			return new APDU()
			{
				Kind = "ticket"
			};
		}

		/// <summary>
		/// Layout: the UTF-8 kind, then an optional [1] public key and an optional [2] random
		/// value, each wrapped as an octet string; absent fields are left out.
		/// </summary>
		byte[] EncodePDU(APDU argument)
		{
			BERNode node = BERNode.CreateSequence();

			node.Nodes.Add(BERNode.CreateUTF8String(argument.Kind));

			if (argument.PublicKey != null)
			{
				 BERNode nkey = BERNode.CreateOctetString(argument.PublicKey);
				 node.Nodes.Add(BERNode.CreateContextSpecific(1, nkey));
			}

			if (argument.RV != null)
			{
				 BERNode nkey = BERNode.CreateOctetString(argument.RV);
				 node.Nodes.Add(BERNode.CreateContextSpecific(2, nkey));
			}

			return node.GetOuterBytes();
		}

		APDU DecodePDU(byte[] bytes)
		{
			BERNode cont = BERNode.Parse(bytes);

			// Only an empty sequence is rejected here; unknown context tags below are ignored.
			DecodeCheck(0 < cont.Nodes.Count, null);

			APDU apdu = new APDU();
			apdu.Kind = cont.Nodes[0].GetUTF8String();

			for (int q1 = 1; q1 < cont.Nodes.Count; q1++)
			{
				BERNode arg = cont.Nodes[q1];
				switch (arg.Tag.Number)
				{
					case 1:
						apdu.PublicKey = arg.Nodes[0].Value;
						break;

					case 2:
						apdu.RV     = arg.Nodes[0].Value;
						break;
				}
			}

			return apdu;
		}

		byte[] ValidateSessionSecret()
		{
			if (!IsAuthenticated)
				throw new InvalidOperationException("E4056-11: authentication context is not ready.");

			_sdata.Position = 0;
			byte[] sha = _sdata.ToSHA256();

			_sdata.Position = 0;
			
			
			return sha;
		}

		void DecodeCheck(bool expression, string note = null)
		{
			if (!expression)
				throw new ArgumentException(note ?? "E4056-04: BER encoding not accepted.");
		}

		byte[] CreateRandom(int count)
		{
			byte[] rand = new byte[count];
			RandomNumberGenerator.Create().GetBytes(rand);
			return rand;
		}

		/// <summary>
		/// RV holds the random value, plain in the commitment and encrypted in the challenge and
		/// the response.
		/// </summary>
		class APDU
		{
			public string Kind;
			public byte[] RV;
			public byte[] PublicKey;
		}
	}
}
