/*
 * Derives display, file and group names from a security principal and gives access to its key and
 * certificate. Most helpers branch on IsTrustedName. GetFullName appends the key id only for
 * trusted names, while GetQualifiedFileName and GetShortPrincipalName append it only for untrusted
 * ones. Both group-name helpers are built on GetDomainSuffix. Helpers that read Certificate need
 * it to be set.
 */
using System;
using System.Linq;
using Common;
using Security.Authentication;
using Security.Interfaces.Certificates;
using Security.Interfaces.Principals;

namespace Security
{
	/// <summary>
	/// Provides extensions for security principal instances.
	/// </summary>
	[IncludeType(typeof(ServiceProviderExtensions))]
	public static class ISecurityPrincipalExtensions
	{
		/// <summary>
		/// Return the public key associated with the principal.
		/// </summary>
		/// <param name="p">The principal.</param>
		/// <returns>The public key bank entry.</returns>
		public static Key GetPublicKey(this ISecurityPrincipal p)
		{
			return p.GetService<ICertificateKey>().GetKey();
		}

		public static string GetQualifiedName(this ISecurityPrincipal principal)
		{
			return principal.Name;
		}

		public static string GetFullName(this ISecurityPrincipal principal)
		{
			return principal.IsTrustedName ? principal.Name+"/"+principal.KeyID : principal.Name;
		}

		public static string GetQualifiedFileName(this ISecurityPrincipal principal)
		{
			return principal.IsTrustedName ? principal.GetPrimaryName() : principal.GetPrimaryName()+"("+principal.KeyID+")";
		}

		public static string GetShortPrincipalName(this ISecurityPrincipal principal)
		{
			string r = principal.GetPrimaryName();

			if (principal.IsTrustedName == false)
			{
				// Only untrusted principals get the key id, converted by To7String, in parentheses
				// after the primary name.
				r += " ("+principal.KeyID.To7String()+")";
			}

			return r;
		}

		/// <summary>
		/// Return shortened key id suitable for display.
		/// </summary>
		/// <param name="principal">The principal containing key identifier.</param>
		/// <returns>The shortened string representation of keyid.</returns>
		public static string GetShortKeyID(this ISecurityPrincipal principal)
		{
			if (principal.KeyID != null)
			{
				// KeyID must have at least 10 characters, or Substring throws
				// ArgumentOutOfRangeException.
				return principal.KeyID.Substring(0, 10);
			}

			return null;
		}

		public static string GetPrimaryName(this ISecurityPrincipal principal)
		{
			// Dereferences Certificate, so it throws for a principal that IsAnonymous reports as
			// anonymous.
			return principal.Certificate.UPN;
		}

		public static bool IsAnonymous(this ISecurityPrincipal principal)
		{
			return principal.Certificate == null;
		}

		public static string GetDomainSuffix(this ISecurityPrincipal principal)
		{
			if (principal.IsTrustedName)
			{
				var names = principal.Name.Split('@');

				if (names.Length > 1)
				{
					return names.Last();
				}
			}

			return null;
		}

		public static string GetPrimaryGroupName(this ISecurityPrincipal principal, string relation = "member-of")
		{
			string suffix = principal.GetDomainSuffix();

			// For example, suffix "b.org" with the default relation gives "member-of:b.org".
			return suffix != null ? relation+":"+suffix : null;
		}
		public static string GetPrimaryGroupFileName(this ISecurityPrincipal principal, string relation = "member-of")
		{
			string suffix = principal.GetDomainSuffix();

			// The same suffix in file form gives "$member-of(b.org)".
			return suffix != null ? "$"+relation+"("+suffix+")" : null;
		}

		public static ISecurityPrincipal LoadCertificate(this ISecurityPrincipal principal, byte[] data, object context = null)
		{
			// Delegates to the principal's IPrincipalCertificates service and returns the
			// principal that the service yields.
			return principal.GetService<IPrincipalCertificates>().LoadCertificate(data, context);
		}

		public static byte[] GetEncodedCertificate(this ISecurityPrincipal p)
		{
			return p.Certificate.GetBytes();
		}

		public static string GetDebugLineName(this ISecurityPrincipal p)
		{
			return p.KeyID.To20String()+" "+p.Name;
		}
	}
}
