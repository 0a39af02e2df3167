using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Security.Interfaces.Authentication;
using Security.Tickets;

namespace Security
{
	/// <summary>
	/// Factory class for list of alternate names.
	/// </summary>
	public static class AuthenticatedNameFactory
	{
		/// <summary>
		/// Return first <see cref="AuthenticatedName">authenticated name</see> derived from security context.
		/// </summary>
		/// <param name="principal">The principal that is the source of authetication information.</param>
		/// <returns><see cref="AuthenticatedName">authenticated name</see> in validation context.</returns>
		public static AuthenticatedName GetFirstName(ISecurityPrincipal principal = null)
		{
			// A null principal always maps to the fixed anonymous name, so callers may pass null
			// for unauthenticated requests.
			if (principal == null)
			{
				return CreateAnonymous();
			}
			else
			if (principal.IsTrustedName == false)
			{
				return new AuthenticatedAnonymousName
				{
					Name = principal.Name,
				};
			}
			else
			{
				return new AuthenticatedTrustedName
				{
					Name = principal.Name,
				};
			}
		}

		/// <summary>
		/// Return alternate names starting with first name derived from security context.
		/// </summary>
		/// <param name="principal">The principal that is the source of authetication information.</param>
		/// <returns>Enumerable list of <see cref="AuthenticatedName">authenticated name</see> in validation context.</returns>
		public static IEnumerable<AuthenticatedName> GetNames(ISecurityPrincipal principal)
		{
			// The first name is always produced, even for a null principal; the names that follow
			// are produced only for trusted principals.
			yield return GetFirstName(principal);

			if (principal != null && principal.IsTrustedName)
			{
				yield return new AuthenticatedAnonymousName
				{ // fully qualified name as anonymous
					Name = principal.GetFullName(),
				};

				string name = principal.Name;

				while (true)
				{
					if (NameValidation.ValidateEmailName(name))
					{ // email name
						// A valid email name is taken to contain '@', so part[1] is the domain;
						// anything after a second '@' is dropped.
						var part = name.Split('@');

						name = part[1];

						yield return new GroupMembership { Name = name };
					}
					else
					if (NameValidation.ValidateHostName(name))
					{ // host name
						var part = name.Split('.');

						// Two labels or fewer ends the walk, so a bare top-level domain is never
						// yielded as a group.
						if (part.Length <= 2)
						{
							break;
						}

						name = part.Skip(1).ToSeparatorList(".");

						yield return new GroupMembership { Name = name };
					}
					else
					{
						break;
					}
				} // WHILE TRUE
			} // principal is trusted name
		}

		/// <summary>
		/// Create anonymous <see cref="AuthenticatedName">authenticated name</see> for methods that don't require authentication.
		/// </summary>
		/// <returns><see cref="AuthenticatedName">authenticated name</see> in validation context.</returns>
		public static AuthenticatedName CreateAnonymous()
		{
			// Every anonymous name carries the same literal name "anonymous", so all
			// unauthenticated callers share one identity.
			return new AnonymousName { Name = "anonymous" };
		}
	}
}
