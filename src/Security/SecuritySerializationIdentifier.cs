using System;
using Security.Interfaces.Principals;

namespace Security
{
	using Security.Interfaces.Algorithms;
	using Security.Interfaces.Authentication;
	using Security.Interfaces.Authorities;
	using Security.Interfaces.Catalogs;
	using Security.Interfaces.KeyStores;
	using Security.Interfaces.Protection;
	using Security.Interfaces.Principals;
	using Size=System.Int32;

	/// <summary>
	/// Each script will start with the serialized binary identifier for this type.
	/// This is a workaround. We don't use serialization in delegate form so this is a
	/// manual form of the dispatching that .NET does for you. We need to do this because
	/// the SLX language expects serialization identifers on all its classes (SERIALIZABLE
	/// classes or "tables"), except the "commitment" class. We will decode the commitment
	/// class using the surrounding context, which is spread across different parts of the
	/// expressions. The parameters will either be
	///
	/// - ISecurityProtocolSerializer instance (returns message entity of type 'A', message entity of type 'B'
	/// - Size (SecuritySerializationIdentifier)
	/// </summary>
	public enum SecuritySerializationIdentifier {
		/// <summary>
		/// This identifier terminates the serialization procedure and produces the nested
		/// entity object. This zero is also the required header. In this version of
		/// SLX.Net marshaller, it is possible to drop this at the 'serializable item'
		/// table, there not being any mistaking the type. Derived serialization mechanisms
		/// will be in error, and will not be able to serialize their own termination legally
		/// once the reference item is established by a derivative (because the context is
		/// very strictly partitioned by requirement to minimize surface area of
		/// attack).
		/// </summary>
		Zero,
		/// <summary>
		/// This is a zero knowledge commitment (v3+). The parameters are:
		///
		/// - GFp instance
		/// - byte[] instance
		/// - implicit ks instance
		/// - unter identifier and/or class type
		/// - Key instance
		/// - Zq instance
		/// </summary>
		Commitment,
		/// <summary>
		/// This challenge uses the form zm ? (d0*c + d1*r0).
		/// </summary>
		Challenge,
		/// <summary>
		/// This response is a rho, which is matched against the challenge to establish level.
		/// </summary>
		Response,
		/// <summary>
		/// This ticket is a signed rho, encrypted by the server key, sent from the server
		/// to the client. An authentication.v4 ticket is complete with name of principal, and
		/// expiry, which should include v5 attributes.
		/// </summary>
		Ticket,
		/// <summary>
		/// This is used where a challenge-and-response package is executed between a client and a server.
		/// The commitment is calculated, the challenge received, rho is returned, and the client also discovers
		/// the status of this context. A single collection object contains both a commitment and a ticket.
		/// </summary>
		Collection,
		/// <summary>
		/// This is an implicit certificate, presumed to be issued by the context of operation.
		/// </summary>
		Certificate,
		/// <summary>
		/// This is an ephemeral client key for the signing of implicit certificate data.
		/// </summary>
		ClientEphemeralElement,
		/// <summary>
		/// This is an server ephemeral for the signing of implicit certificates.
		/// </summary>
		ServerEphemeralElement,
		/// <summary>
		/// This is the complete implicit certificate, sufficient to extract and create
		/// a principal. Note that implicit certificate data is not stored in the native peer form
		/// of the computation, since termination results in the allocation of some ephemeral alpha.
		/// Rather the alpha is converted to a derived key (master key), and the keystore holds
		/// a master key as the entry inside the store.
		/// </summary>
		ImplicitCertificate,
		/// <summary>
		/// This entity is the different signature stored as the second element of an
		/// implicit certificate signature chain, and there may be extra chain elements
		/// if allowed (ie. E-ID might use 7 per full digit + 2 dot sep + 10 checksum...)
		/// </summary>
		ImplicitSignature,
		/// <summary>
		/// Members without summaries still take their position's numeric value; inserting before
		/// them renumbers them.
		/// </summary>
		Protected,
		Request,
		Status,
		/// <summary>
		/// This entity is the request made by a subscriber to publish
		/// the certificate data for the named (if the subscriber is authenticated).
		///
		/// The entity consists of three elements. A certificate is required in a
		/// more or less unmanipulated form. A publish request is calculated to verify
		/// the hash of the certificate.
		/// </summary>
		Publish,
		Error,
		/// <summary>
		/// This is an email subscriber element, as a Unicode string.
		/// Alternatively, this object may be decorated with further
		/// descriptors, for example a real name preceding the address.
		/// </summary>
		EmailSubscriberElement,
		MTNSubscriberElement,
		InvalidSubscriberNameReason,
		ActivationCodeRequiredReason,
		/// <summary>
		/// This is the element to generically carry authority, depending on
		/// authority to adapt its behavior and store for peers.
		/// </summary>
		ActivationCodeElement,
		/// <summary>
		/// Materials for an anonymous context. alpha is sitting in the
		/// Cryptographic Module (open environment), deserializing it
		/// first, then importing it using the protocol method factory.
		/// Note no requirements for the context to hang onto the anonymous
		/// code for attack if the origin wants to deauthorize anonymous
		/// access at some point.
		/// </summary>
		AnonymousAlphaElement,
		ImplicitCertificateCompletionValue,
		/// <summary>
		/// This is the reason the authority could not issue a certificate, if there
		/// is one.
		/// </summary>
		CertificateIssueReason,
		/// <summary>
		/// Specifies a static password form is being used.
		/// </summary>
		PasswordMethod,
		/// <summary>
		/// Specifies a device certificate key form is to be used,
		/// sometimes this credential is not accepted
		/// </summary>
		CryptokiMethod,
		/// <summary>
		/// This credential element contains username, password, method name, and other
		/// stuff. This stays in the protected profile, but may be transformed already, and reject
		/// credentials.
		/// </summary>
		CredentialElement,
		/// <summary>
		/// This reason codifies the reason credentials were not accepted (bad password
		/// or any other malignment)
		/// </summary>
		InvalidCredentialReason,
		SequenceElement,
		AesCbcHmacSha256ProtectionMethod,
		CertificateBody,
		EcicP256Sha256CertificateMethod,
		ValidityPeriodConstraint,
		ExternalConstraint,
		NoticeConstraint,
		KeyCryptogram1675,
		TicketPayloadElement,
		AuthenticatedAnonymousName,
		AuthenticatedTrustedName,
		GroupMembership,
		AesGcmProtectionMethod,
		AnonymousName,
		LegacyFormatConstraint,
		IssuedCertificate,
		/// <summary>
		/// This is the encrypted ticket used to authenticate tickets
		/// over a third location to eliminate authority. Ticket Granting Services.
		/// </summary>
		ServiceTicket,

		/// <summary>
		/// This is the authenticator of a ticket granting ticket.
		/// </summary>
		TicketSignature,

		/// <summary>
		/// This is a service certificate, which has been particularized to a remote
		/// instance by assignment on to a host URI.
		/// </summary>
		TicketCertificate,

		/// <summary>
		/// This is the name of a service
		/// </summary>
		ServiceIdentificationElement,

		/// <summary>
		/// This constraint indicates legal URI combinations for the service object
		/// </summary>
		ServiceEndPointConstraint,

		/// <summary>
		/// This constraint encodes the type of principal a certificate certifies. This does not seal the form, which is
		/// established implicitly by the format of certificate and the authority.
		/// </summary>
		ClassConstraint,
		/// <summary>
		/// This element requests the type of principal, most often used by the secret and password login calls.
		/// </summary>
		RequestedClassElement,
		/// <summary>
		/// This element requests a given name by a subscriber.
		/// </summary>
		NameRequestedElement,
		/// <summary>
		/// This element enumerates the original credential.
		/// </summary>
		OriginalCredential,
		/// <summary>
		/// This protection method uses the M-Mode from AES-SP-360-056 (generic mode) with the IVs, which may optionally
		/// request to have IVs passed in the query width protection request. It is simply the G-Mode section 4.3 message for MSG 3B (and 3C if payload contains the IVs).
		/// </summary>
		Aes3056ProtectionMethod,
		/// <summary>
		/// Enum values follow declaration order from Zero at 0, so new identifiers belong at the
		/// end to keep serialized headers valid.
		/// </summary>
		ProtectionSelector,
	};
}
