/*
 * Lists a fixed set of types from across the security code: interfaces, extension classes,
 * factories, ticket handling, key store storage and configuration, protection methods, and
 * certificate helpers. The list is an iterator, so no type is touched until a caller enumerates
 * it.
 */
using System;
using System.Collections.Generic;
using Security.Configuration;
using Security.ECAP;
using Security.ECIC;
using Security.Interfaces;
using Security.Interfaces.Authentication;
using Security.Interfaces.Certificates;
using Security.Interfaces.Factory;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Passwords;
using Security.Methods.Symmetric;
using Security.Methods.Asymmetric;
using Security.Methods.Passwords;
using Security.P4661;
using Security.Persistence;
using Security.Principals;
using Security.Protection;
using Security.Serialization;
using Security.Streams;
using Security.Tickets;
using Security.X509;
using Security.X509.Extensions;
using Security.X500;
using Security.Authorities;
using Security.Certificates;
using Security.Extensions;
using Security.Interfaces.Authorities;

namespace Security;

/// <summary>
/// Holds no state, so any number of instances return the same sequence.
/// </summary>
public class SecurityTypeSet
{
	/// <summary>
	/// Each call returns a fresh lazy sequence that restarts from the top when it is enumerated
	/// again. Because every entry is a typeof reference, renaming or removing any listed type
	/// breaks the build at this point.
	/// </summary>
	public IEnumerable<Type> GetTypes()
	{
		yield return typeof(Security.Configuration.InterfaceTypeSet);
		yield return typeof(ISecurityPrincipal);
		yield return typeof(ISecurityPrincipalExtensions);
		yield return typeof(ISecurityProtocolFactory);
		yield return typeof(ECAProtocolFactory);
		yield return typeof(ECICertificateFactory);
		// Nothing removes repeats, and AuthenticationFactory is also yielded later in the list, so
		// a consumer that needs each type exactly once has to de-duplicate the sequence itself.
		yield return typeof(AuthenticationFactory);
		yield return typeof(AuthenticatedName);
		yield return typeof(ICertificateExtensions);
		yield return typeof(ICertificateCatalog);
		yield return typeof(IAuthenticationContext);
		yield return typeof(IAuthenticationSession);
		yield return typeof(IPasswordAuthenticationContext);
		yield return typeof(ITicket);
		yield return typeof(TicketSerializer);
		yield return typeof(TicketSigner);
		yield return typeof(TicketValidator);
		yield return typeof(OriginalDigestSymmetricKey);
		yield return typeof(AesCbcHmacSha256ProtectionMethod);
		yield return typeof(AesGcmProtectionMethod);
		yield return typeof(CertificateFactory);
		yield return typeof(ProtectionFactory);
		yield return typeof(AuthenticationFactory);
		yield return typeof(IActivationManager);
		yield return typeof(KeyStoreCollection);
		yield return typeof(FileStorage);
		yield return typeof(DatabaseStorage);
		yield return typeof(KeyStoreConfigurationEnumerator);
		yield return typeof(IKeyStoreSerializationCodeGenerator);
		yield return typeof(IAuthenticationContextExtensions);
		// Both the interface and its implementation, AccessControlCollection, are yielded, as
		// separate entries.
		yield return typeof(IAccessControlCollection);
		yield return typeof(ISecurityKeySourceFactory);
		yield return typeof(Rfc2898Service);
		yield return typeof(KeyStoreCertificateCollection);
		yield return typeof(IX509CertificateBuilder);
		yield return typeof(ISecurityPrincipalResolver);
		yield return typeof(ISecurityIdentificationService);
		yield return typeof(ICertificateValidator);
		yield return typeof(AccessControlCollection);
		yield return typeof(PrincipalFactory);
		yield return typeof(PrincipalBuiltInNames);
		yield return typeof(IPasswordStore);
		yield return typeof(IPasswordStore2);
		yield return typeof(IPasswordService);
		yield return typeof(IPasswordContext);
		yield return typeof(Interfaces.Authorities.IPrincipalAuthority);
		yield return typeof(EllipticCurveMethod);
		yield return typeof(SHA256DigestReadStream);
		yield return typeof(SHA256DigestWriteStream);
		yield return typeof(AuthenticatedNameFactory);
		yield return typeof(PrincipalRemotingHost);
		yield return typeof(PrincipalRemotingProxy);
		yield return typeof(SecurityRemotingClient);
		yield return typeof(RemotePrincipal);
		yield return typeof(CertificateAuthority);
		yield return typeof(PksLocalFileKeyStoreConfiguration);
		yield return typeof(PlainTextPasswordDerivedKey);
		yield return typeof(PscmKeyStoreConfiguration);
		yield return typeof(PscmLocalFileKeyStoreConfiguration);
		yield return typeof(PscmVolatileKeyStoreConfiguration);
		yield return typeof(IAuthenticationServer);
		yield return typeof(NullWriteStream);
		yield return typeof(IKeyStoreProviderExtensions);
		yield return typeof(ECICertificateClass);
		yield return typeof(IECICertificateExtensions);
		yield return typeof(SessionAuthenticationMode);
		yield return typeof(Aes2532Protection);
		yield return typeof(Aes3056Protection);
		yield return typeof(SecurityMonitor);
		yield return typeof(CertificateManager);
		yield return typeof(PKCS1);
		yield return typeof(PasswordFactory);
		yield return typeof(P4661CertificateExtension);
		yield return typeof(X509Certificate2Extensions4771);
		yield return typeof(X509ToUserNameConverter);
	}
}
