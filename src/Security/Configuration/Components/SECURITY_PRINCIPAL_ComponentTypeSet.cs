/*
 * Keeps typeof references to principal, authentication and method types. Unlike the other sets,
 * the class is public and the array is an instance field, so each instance carries its own copy.
 */
using System;

using Security.Interfaces;
using Security.Interfaces.Principals;
using Security.Interfaces.Authentication;

using Security.Methods;

namespace Security.Configuration.Components
{
	public class SECURITY_PRINCIPAL_ComponentTypeSet
	{
		private readonly Type[] _types =
		{
			typeof(ISecurityPrincipal),
			typeof(ISecurityPrincipalExtensions),
			typeof(IAuthenticationSite),
			typeof(IAuthenticationSession),
			typeof(IAuthenticationContext2),
			typeof(SecurityMethod),
			typeof(CredentialMethod),
			typeof(PasswordMethod),
			typeof(PrincipalFactory),
			typeof(IPrincipalValidationStatus),
			typeof(AuthenticatedNameFactory)
		};
	}
}
