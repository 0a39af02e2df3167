/*
 * Runs a four-message, mutually authenticated key agreement as a state machine, with one context
 * per side and the side chosen by IsResponder. Each inbound message passes through Transact as a
 * queued event: ProcessTransact decodes it, dispatches it by message type to the handler for the
 * current state, and encodes the reply. The client starts with an empty call and sends its
 * ephemeral public key. The responder answers with its own key plus a signed, encrypted
 * certificate and nonce; the client replies in the same way; the responder's ticket ends the
 * exchange. The ephemeral keys, the secret S and both nonces carry over between steps, and
 * DeriveSessionKey works only after Completed.
 */
using Common;
using Common.Stateful;
using Security.Interfaces;
using Security.P5191.Data;
using Security.Protection;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

#nullable enable

namespace Security.P5191
{

	internal sealed class P5191Context : StatefulObject, IP5191Context
	{
		public Exception? Error { get; }

		public Boolean IsCompleted { get { return (State is Completed); } }

		public P5191CredentialProvider LocalCredential { get; }

		/// <summary>
		/// Client ephemeral key: generated on the client side, and imported from the Commitment
		/// public key on the responder side.
		/// </summary>
		Key? R1 { get; set; }

		/// <summary>
		/// Responder ephemeral key: generated by the responder, and imported from the Challenge
		/// public key by the client.
		/// </summary>
		Key? R2 { get; set; }

		/// <summary>
		/// Shared secret from R1 and R2; the protection keys, the signing binding and the session
		/// keys are all derived from it.
		/// </summary>
		Key? S { get; set; }

		/// <summary>
		/// Responder nonce, created in AcceptCommitment and read from the decrypted Challenge by
		/// the client; it stays null until then.
		/// </summary>
		Byte[] NonceH { get; set; } = null!;

		/// <summary>
		/// Client nonce; it is still null on both sides while the Challenge is signed and checked,
		/// and is set only from the Response onward.
		/// </summary>
		Byte[] NonceC { get; set; } = null!;

		readonly Int32 _id = ObjectNumberFactory.GetNextID();

		public P5191CredentialProvider? RemoteCredential { get; private set; }

		IP5191Credential? IP5191Context.RemoteCredential { get { return RemoteCredential; } }

		/// <summary>
		/// Created on first use; Dispose checks IsValueCreated, so a context that never used it
		/// does not build a key store just to dispose it.
		/// </summary>
		readonly System.Lazy<IKeyStore> _keystore;

		IKeyStore KeyStore { get { return _keystore.Value; } }

		public Boolean IsResponder { get; }

		public Func<IP5191Credential?>? SelectCredential { get; set; }
		/// <summary>
		/// Must be set before a Challenge or Response arrives: ImportHerCertificate throws when it
		/// is null and rejects the remote credential when it returns false.
		/// </summary>
		public Func<IP5191Credential?, Boolean>? ValidateCredential { get; set; }

		/// <summary>
		/// available states
		/// </summary>
		abstract class PendingState : StateBase
		{
			protected PendingState() { }
		}   // class PendingState

		/// <summary>
		/// ChallengeWait and TicketWait are client states after sending Commitment and Response;
		/// ResponseWait is the responder state after sending Challenge. All three derive from
		/// PendingState, so EnsureState&lt;PendingState&gt; would match any of them.
		/// </summary>
		class ChallengeWait : PendingState { }
		class ResponseWait : PendingState { }
		class TicketWait : PendingState { }
		class Completed : StateBase { }

		class Failed : StateBase 
		{ 
			public Exception Error { get; }
			public Failed(Exception error) { this.Error = error; }
		}

		/// <summary>
		/// Carries the encoded inbound PDU as parameters and the encoded reply as result; the task
		/// returned by Transact finishes when ProcessTransact calls Complete.
		/// </summary>
		class TransactEvent : WaitableEventTaskBase<Byte[], Byte[]>
		{
			public TransactEvent(Byte[] parameters) : base(parameters) { }
		}
		class ErrorEvent : EventBase
		{
			public Exception Error { get; }
			public ErrorEvent(Exception error) { this.Error = error; }
		}

		/// <summary>
		/// Registering both handlers here means protocol steps and failures are handled as queued
		/// events rather than by direct calls.
		/// </summary>
		public P5191Context(IP5191Credential? credential, Boolean isresponder)
		{
			this.IsResponder = isresponder;
			// A null credential casts to null; a non-null credential of another class throws
			// InvalidCastException here.
			this.LocalCredential = (P5191CredentialProvider?)credential;
			_keystore = new System.Lazy<IKeyStore>(ValidateKeyStore);
			this.AddHandler<TransactEvent>(ProcessTransact);
			this.AddHandler<ErrorEvent>(ProcessError);
		}
		//---------------------------------------------------------------------------

		public override String ToString()
		{
			return this.GetType().Name + "(" + _id.ToString() + ")";
		}
		//---------------------------------------------------------------------------

		Boolean Verbose { get { return ClassTrace.IsTraceEnabled(typeof(P5191Context)); } }
		//---------------------------------------------------------------------------

		void EnsureState<T>() { if (!typeof(T).IsAssignableFrom(this.State.GetType())) { throw new InvalidOperationException("E5191-05: expected state [" + typeof(T).Name + "] while in state [" + this.State + "]."); } }
		//---------------------------------------------------------------------------

		void EnsureTrue(Boolean condition, String message = null) { if(!condition) { throw new ApplicationException(message ?? "E5191-17: condition check failed."); } }
		//---------------------------------------------------------------------------

		IKeyStore ValidateKeyStore()
		{
			// The key store uses the default volatile configuration under the label P5191.
			var parameters = new Security.Interfaces.KeyStores.KeyStoreParameters(new Security.Configuration.DefaultVolatileKeyStoreConfiguration());
			parameters.Label = "P5191";
			return new Security.KeyStores.KeyStoreFactory().CreateKeyStore(parameters);
		}
		//---------------------------------------------------------------------------

		public Task<Byte[]> Transact(Byte[] content)
		{
			// The task finishes with the encoded reply, with no result when the message needs no
			// reply (the Ticket), or with the error handed to Complete.
			return this.QueueEvent(new TransactEvent(content)).Task;
		}
		//---------------------------------------------------------------------------

		public Byte[] DeriveSessionKey(Boolean isresponder, Byte[]? tweak)
		{
			// Before Completed, S and both nonces may still be unset.
			if (!this.IsCompleted) { throw new InvalidOperationException("E5193-08: protocol not ready."); }
			tweak = tweak ?? new Byte[0];
			// A null tweak counts as empty. The tweak is hashed with a fixed label and both
			// nonces, so the same tweak yields different keys in different handshakes, and both
			// sides agree because they hold identical NonceC and NonceH.
			tweak = "p5191-general".ToUTF8().Concat(tweak).Concat(NonceC).Concat(NonceH).ToSHA256();
			return KeyStore.DeriveSessionKey(S!, tweak);
		}   // DeriveSessionKey()
		//---------------------------------------------------------------------------

		protected override void Dispose(Boolean disposing)
		{
			if(_keystore.IsValueCreated) { _keystore.Value.Dispose(); }
			base.Dispose(disposing);
		}
		//---------------------------------------------------------------------------

		protected override void OnEnterState(StateBase snew)
		{
			base.OnEnterState(snew);
			// M5191-16
			if (snew is Completed) { Trace(false, LogSeverity.debug, "M5191-16: authentication protocol successfully established shared secret " + this.S!.ID.To20String() + "."); }
		}
		//---------------------------------------------------------------------------

		void ProcessTransact(TransactEvent e)
		{
			P5191DU? q;
			Exception? error = null;
			try {
				// A null payload becomes a null PDU, which Transact treats as the request to start
				// the handshake.
				q = e.Parameters != null ? P5191Serializer.DecodePDU(e.Parameters) : null;
				P5191DU? p = Transact(q);
				// After the Ticket the handler returns null, so no reply is encoded and Result
				// stays unset.
				if (p != null) { e.Result = P5191Serializer.EncodePDU(p); }
			}
			catch (Exception x) {
				error = x;
				// A failure is reported to the waiting caller through Complete and also queued as
				// an ErrorEvent, which moves the context to Failed.
				this.QueueEvent(new ErrorEvent(x));
			}
			e.Complete(error);
		}
		//---------------------------------------------------------------------------

		void ProcessError(ErrorEvent e)
		{
			// A later error arriving in Failed or a final state is only reported as unhandled, so
			// the first recorded failure is kept.
			if (!(this.State is Failed) && !(this.State is Final)) { SetState(new Failed(e.Error)); }
			else { ReportUnhandledEvent(e); }
		}
		//---------------------------------------------------------------------------

		P5191DU? Transact(P5191DU? q)
		{
			Trace(Verbose, "M5191-09: ----> " + q?.TypeID + " ...");
			P5191DU? r;
			try {
				// A missing PDU and a PDU typed Unspecified both go to CreateCommitment. Each
				// handler checks the state and role first, so a message out of order or sent to
				// the wrong side throws.
				switch (q?.TypeID ?? MessageType.Unspecified) {
					case MessageType.Unspecified: { r = CreateCommitment(q); break; }
					case MessageType.Commitment: { r = AcceptCommitment(q!); break; }
					case MessageType.Challenge: { r = AcceptChallenge(q!); break; }
					case MessageType.Response: { r = AcceptResponse(q!); break; }
					case MessageType.Ticket: { r = AcceptTicket(q!); break; }
					default: {
						throw new NotSupportedException("E5191-12: message type " + q?.TypeID + " was not supported.");
					}
				}
			}
			catch(Exception x) {
				// Any handler failure is wrapped together with the state at that moment and
				// rethrown to ProcessTransact.
				throw new P5191Exception("E5195-01: authentication protocol error in state [" + State + "].", x);
			}

			return r;
		}
		//---------------------------------------------------------------------------

		P5191DU CreateCommitment(P5191DU q)       // recipient
		{
			EnsureState<Initial>();
			EnsureTrue(!this.IsResponder, "E5191-18: not a client.");
			// The client sends only the public part of its new ephemeral key, then waits in
			// ChallengeWait.
			R1 = GenerateEccKey();
			P5191DU r = new P5191DU { TypeID = MessageType.Commitment, pubkey = ExportEccPublicKey(R1) };
			SetState(new ChallengeWait());
			return r;
		}
		//---------------------------------------------------------------------------

		P5191DU AcceptCommitment(P5191DU q)     // challenger
		{
			EnsureState<Initial>();
			EnsureTrue(this.IsResponder, "E5191-18: not a responder.");
			R1 = ImportEccPublicKey(q.pubkey);
			R2 = GenerateEccKey();
			// S is computed as soon as both ephemeral keys are known, because protecting and
			// signing the Challenge need keys derived from it.
			S = ComputeSharedSecret(true);
			NonceH = CreateNonce(16);
			ProtectedContent pc = new ProtectedContent { Nonce = NonceH, Certificate = ExportMyCertificate() };
			var r = new P5191DU
			{
				TypeID = MessageType.Challenge,
				pubkey = ExportEccPublicKey(R2)
			};
			// The signature is computed while content is still unset and is then placed inside the
			// content before encryption, so it travels only in protected form.
			pc.SignatureData = ComputeSignature(r, pc);
			r.content = ProtectContent(pc);
			SetState(new ResponseWait());
			return r;
		}
		//---------------------------------------------------------------------------

		P5191DU AcceptChallenge(P5191DU q)        // recipient
		{
			EnsureState<ChallengeWait>();
			EnsureTrue(!this.IsResponder, "E5191-19: not a client.");
			R2 = ImportEccPublicKey(q.pubkey);
			S = ComputeSharedSecret(false);

			// The content can be decrypted only once S exists, hence the order: import R2, compute
			// S, then unprotect.
			ProtectedContent pc = UnprotectContent(q.content!);
			// Importing the certificate sets RemoteCredential, which ValidateSignature uses;
			// NonceH must also be stored first because it is part of the signed data.
			ImportHerCertificate(pc.Certificate!);
			NonceH = pc.Nonce!;
			ValidateSignature(q, pc);
			
			// NonceC is created only after validation. The responder signed while NonceC was
			// unset, so setting it earlier would change the verified data.
			NonceC = CreateNonce(16);
			pc = new ProtectedContent { Nonce = NonceC, Certificate = ExportMyCertificate() };
			var r = new P5191DU { TypeID = MessageType.Response };
			pc.SignatureData = ComputeSignature(r, pc);
			r.content = ProtectContent(pc);

			SetState(new TicketWait());
			return r;
		}
		//---------------------------------------------------------------------------

		P5191DU AcceptResponse(P5191DU q)         // challenger
		{
			EnsureState<ResponseWait>();
			EnsureTrue(this.IsResponder, "E5191-19: not a responder.");

			ProtectedContent pc = UnprotectContent(q.content!);
			ImportHerCertificate(pc.Certificate!);
			// NonceC is taken before validation because the client signed the Response with its
			// NonceC already set.
			NonceC = pc.Nonce!;
			ValidateSignature(q, pc);

			// The Ticket carries only a fresh protected random nonce; the nonce is not kept, and
			// the Ticket has no certificate or signature.
			pc = new ProtectedContent{ Nonce = CreateNonce(16) };
			var r = new P5191DU
			{
				TypeID = MessageType.Ticket,
				content = ProtectContent(pc)
			};

			// The responder completes on sending the Ticket; the client completes on receiving it
			// in AcceptTicket.
			SetState(new Completed());
			return r;
		}
		//---------------------------------------------------------------------------

		P5191DU? AcceptTicket(P5191DU q)          // recipient
		{
			EnsureState<TicketWait>();
			EnsureTrue(!this.IsResponder, "E5191-19: not a client.");

			SetState(new Completed());
			return null;
		}
		//---------------------------------------------------------------------------

		Byte[] CreateNonce(Int32 numberofbytes = 16)
		{
			Byte[] nonce = new Byte[numberofbytes];
			RandomNumberGenerator.Create().GetBytes(nonce);
			return nonce;
		}
		//---------------------------------------------------------------------------

		Key ComputeSharedSecret(Boolean host)
		{
			// Each side puts its own generated key first: the responder owns R2 and the client
			// owns R1.
			return host ? KeyStore.CalculateSecret(R2!, R1!)
				: KeyStore.CalculateSecret(R1!, R2!);
		}
		//---------------------------------------------------------------------------

		Key GenerateEccKey()
		{
			return KeyStore.CreateEphemeral();
		}
		//---------------------------------------------------------------------------

		Byte[] ExportEccPublicKey(Key r2)
		{
			return KeyStore.Export(r2, null);
		}   // ExportEccPublicKey()
		//---------------------------------------------------------------------------

		Key ImportEccPublicKey(Byte[] pubkey)
		{
			return KeyStore.LoadKey(pubkey);
		}
		//---------------------------------------------------------------------------

		Byte[] DeriveProtectionKey(Boolean forunprotect)
		{
			// first we ensure each party is using different key for protect/unprotect
			// otherwise there would be same time mangling
			String p = ((forunprotect && IsResponder) || (!forunprotect && !IsResponder)) ? "client" : "host";
			// and make sure they are independent of each other
			// so that leak of key for one would not expose another
			p = "p5191:handshake:" + p;
			// Example: the client protecting (forunprotect false, not responder) and the responder
			// unprotecting (true, responder) both get "p5191:handshake:client"; the other
			// direction uses "p5191:handshake:host".
			return KeyStore.DeriveSessionKey(S!, p.ToSHA256());
		}

		IProtocolProtection CreateProtocolProtection(Byte[] key)
		{
			// A fresh protection object keyed with the derived key is built for each protect or
			// unprotect call.
			var p = new Aes3424Protection();
			p.SetKey(key);
			return p;
		}
		//---------------------------------------------------------------------------

		ProtectedContent UnprotectContent(Byte[] content)
		{
			return P5191Serializer.DecodeProtectedContent(CreateProtocolProtection(DeriveProtectionKey(true)).UnProtect(content));
		}
		//---------------------------------------------------------------------------

		Byte[] ProtectContent(ProtectedContent pc)
		{
			Byte[] examine = P5191Serializer.EncodeProtectedContent(pc);
			return CreateProtocolProtection(DeriveProtectionKey(false)).Protect(examine);
		}
		//---------------------------------------------------------------------------

		CertificateData ExportMyCertificate() { return this.LocalCredential.GetCertificateData(); }
		//---------------------------------------------------------------------------

		void ImportHerCertificate(CertificateData cdata)
		{
			// The credential is imported first, and RemoteCredential is replaced only when
			// ValidateCredential accepts it.
			var p = (P5191CredentialProvider)P5191Factory.ImportCredential(cdata);
			if(this.ValidateCredential == null) { throw new ArgumentNullException(nameof(ValidateCredential)); }
			if (this.ValidateCredential(p)) { this.RemoteCredential = p; }
			else { throw new ApplicationException("E5193-04: remote credential was not accepted."); }
		}
		//---------------------------------------------------------------------------

		Byte[] ComputeSignature(P5191DU r, ProtectedContent pc)
		{
			Byte[] signdata;
			// use additional KDF to hide bias present in the signed content
			Byte[] sskspki = KeyStore.DeriveSessionKey(S!, "P5191:signed-shared-secret".ToSHA256());
			// encode PDU in canonical form for signing
			signdata = P5191Serializer.EncodeTBS(r, pc, sskspki, NonceH, NonceC);
			return this.LocalCredential.ComputeSignature(signdata);
		}
		//---------------------------------------------------------------------------

		void ValidateSignature(P5191DU q, ProtectedContent pc)
		{
			// A missing signature fails with the generic condition-check message.
			EnsureTrue(pc.SignatureData != null);
			Byte[] verifydata;
			// Repeats the derivation and encoding of ComputeSignature, so verification succeeds
			// only when both sides hold the same S, NonceH and NonceC at this point.
			Byte[] sskspki = KeyStore.DeriveSessionKey(S!, "P5191:signed-shared-secret".ToSHA256());
			verifydata = P5191Serializer.EncodeTBS(q, pc, sskspki, NonceH, NonceC);
			if (!RemoteCredential!.VerifySignature(verifydata, pc.SignatureData!)) { throw new ApplicationException("E5191-16: signature verification error."); }
		}
		//---------------------------------------------------------------------------
	}   // class P5191Context
}   // namespace
