/*
 * Keeps a private static array of typeof references to password handle, factory, credential,
 * context and service types.
 */
using System;

using Security.Handles;
using Security.Interfaces.Passwords;
using Security.Configuration;

namespace Security.Configuration.Components
{
	class SECURITY_PASSWORDS_ComponentTypeSet
	{
		private static readonly Type[] _types =
		{
			typeof(IPasswordHandle),
			typeof(PasswordFactory),
			typeof(IPasswordContextCredentials),
			typeof(IPasswordAuthenticationContext),
			typeof(IPasswordService),
			typeof(PlainTextPasswordKeyHandle)
		};
	}
}
