/*
 * Keeps a private static array of typeof references to security-context types and a name
 * converter.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using Security.Context;

namespace Security.Configuration
{
	class SECURITY_P4828_ComponentTypeSet
	{
		private static readonly Type[] _types =
		{
			typeof(ISecurityContext),
			typeof(SecurityContextExtensions),
			typeof(SignerReference),
			typeof(QualifiedUserNameConverter),
		};
	}
}
