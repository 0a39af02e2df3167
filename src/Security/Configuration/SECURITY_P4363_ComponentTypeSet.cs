/*
 * Keeps a private static array of typeof references to three P4363 types.
 */
using System;

using Security.P4363;

namespace Security.Configuration
{
	class SECURITY_P4363_ComponentTypeSet
	{
		private static readonly Type[] _types =
		{
			typeof(ProtectionManager),
			typeof(PasswordProtectionService),
			typeof(PasswordCredential)
		};
	}
}
