/*
 * Keeps a private static array of typeof references to key-handle, key-store, certificate,
 * principal, protocol, serialization and security-method types. Nothing shown here reads the
 * array. The typeof entries only tie this class to each listed type at compile time, so every type
 * must be resolvable when the code is built. Some types also appear in other component sets, such
 * as KeyEncryptionCryptogramInformation in the key-store set and SecurityMethod, CredentialMethod
 * and PasswordMethod in the principal set.
 */
using System;

using Security.Certificates;
using Security.Configuration;
using Security.Exceptions;
using Security.Extensions;
using Security.Interfaces;
using Security.Interfaces.Certificates;
using Security.Interfaces.Principals;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Authentication;
using Security.Serialization;
using Security.Methods;
using Security.Methods.Passwords;
using Security.Validation;

namespace Security.Configuration.Components
{
	class SECURITY_KEYHANDLE_ComponentTypeSet
	{
		private static readonly Type[] _types = new Type[]
		{
			typeof(IKeyHandle),
			typeof(Key),
			typeof(SecurityMethod),
			typeof(SecuritySerializationIdentifier),
			typeof(ISecurityProtocolSerializer),
			typeof(IKeyStoreService),
			typeof(IKeyStoreLoad),
			typeof(IKeyStoreSecret),
			typeof(IKeyStoreTrust),
			typeof(ICertificate),
			typeof(ICertificateKey),
			typeof(ValidationEventArgs),
			typeof(ISecurityPrincipal),
			typeof(ISecurityProtocolProtection),
			typeof(ISecurityProtocolInitialization),
			typeof(ISecurityStreamProtection),
			typeof(SecurityProtocolException),
			typeof(IActivationManager),
			typeof(ICertificateCollection),
			typeof(ISecurityPrincipalResolver),
			typeof(IEncryptionKeyHandle),
			typeof(KeyInfo),
			typeof(RemotePrincipalException),
			typeof(KeyEncryptionCryptogramInformation),
			typeof(SignatureMethod),
			typeof(PasswordMethod),
			typeof(DIGIDActivationMethod),
			typeof(DIGIDPasswordMethod),
			typeof(PBKDF2PasswordMethod),
			typeof(ISecurityProtocolTerminal),
			typeof(IAuthenticationServer),
			typeof(SessionAuthenticationMode),
			typeof(ValidationScope),
			typeof(DotNetX509CertificateMethod),
			typeof(IPrincipalCertificates),
			typeof(ISecurityPrincipalExtensions),
			typeof(IProtectionFactory),
			typeof(CryptokiMethod),
			typeof(BERProtocolSerializationAttribute),
			typeof(ProtectionMethod),
			typeof(StorageMethod),
			typeof(CredentialMethod),
			typeof(AsymmetricMethod),
			typeof(CertificateMethod),
			typeof(EcicP256Sha256CertificateMethod),
		};
	}
}
