/*
 * Keeps a private static array of typeof references to protection factories, a key-exchange
 * serializer, cryptogram and AES protection types, authentication context types and a
 * password-derived key type.
 */
using System;

using Security.Certificates;
using Security.Interfaces;
using Security.Methods;
using Security.Protection;
using Security.Serialization;
using Security.Interfaces.Certificates;
using Security.Interfaces.Authentication;
using Security.Methods.Passwords;

namespace Security.Configuration.Components
{
	class SECURITY_PROTECTION_ComponentTypeSet
	{
		private static readonly Type[] _types =
		{
			typeof(ProtectionFactory),
			typeof(ISecurityStreamProtectionFactory),
			typeof(IAuthenticationContextExtensions),
			typeof(EncryptionFactory),
			typeof(KeyExchange1675Serializer),
			typeof(IKeyCryptogram),
			typeof(Aes3056Protection),
			typeof(Aes2532Protection),
			typeof(IAuthenticationContext),
			typeof(PlainTextPasswordDerivedKey)
		};
	}
}
