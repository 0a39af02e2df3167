using System;
using Common;
using Security.Authentication;
using Security.Interfaces.Authentication;

namespace Security
{
	/// <summary>
	/// Provides extensions for authentication context instances.
	/// </summary>
	public static class IAuthenticationContextExtensions
	{
		/// <summary>
		/// Return local principal of authentication context.
		/// </summary>
		/// <param name="ac">The <see cref="IAuthenticationContext2">authentication context</see>.</param>
		/// <returns>Returns <see cref="ISecurityPrincipal">security principal</see> or null.</returns>
		public static ISecurityPrincipal GetLocal(this IAuthenticationContext2 ac)
		{
			// Contexts that do not carry credentials give null, not an exception.
			if (ac is IAuthenticationContextCredentials)
			{
				return ((IAuthenticationContextCredentials)ac).Local;
			}

			return null;
		}

		/// <summary>
		/// Return remote principal of authentication context.
		/// </summary>
		/// <param name="ac">The <see cref="IAuthenticationContext2">authentication context</see>.</param>
		/// <returns>Returns <see cref="ISecurityPrincipal">security principal</see> or null.</returns>
		public static ISecurityPrincipal GetRemote(this IAuthenticationContext2 ac)
		{
			if (ac is IAuthenticationContextCredentials)
			{
				return ((IAuthenticationContextCredentials)ac).Remote;
			}

			return null;
		}

		/// <summary>
		/// Return session information associated with authentication context.
		/// </summary>
		/// <param name="ac">The <see cref="IAuthenticationContext2">authentication context</see>.</param>
		/// <returns>Returns <see cref="AuthenticationSessionInfo">session information</see> or null.</returns>
		public static AuthenticationSessionInfo GetSessionInfo(this IAuthenticationContext2 ac)
		{
			// The context must also be an IServiceProvider, or this cast throws
			// InvalidCastException.
			if (((IServiceProvider)ac).TryGetService<IAuthenticationContextSession>(out IAuthenticationContextSession acs))
			{
				return acs.SessionInfo;
			}

			return null;
		}
	}
}
