using System;
using Common;
using Security.Principals;

namespace Security
{
	/// <summary>
	/// The principal factory class.
	/// </summary>
	public static class PrincipalFactory
	{
		/// <summary>
		/// The current security principal factory.
		/// </summary>
		public static ISecurityPrincipalFactory CurrentFactory { get; set; }

		/// <summary>
		/// Create principal entry using the specified certificate.
		/// </summary>
		/// <param name="sp">The service provider.</param>
		/// <param name="c">The certificate.</param>
		/// <returns>The <see cref="ISecurityPrincipal">principal entry</see> instance.</returns>
		public static ISecurityPrincipal CreateCertificatePrincipal(IServiceProvider sp, ICertificate c)
		{
			// When a factory is set it replaces the standalone principal for every certificate
			// principal.
			return CurrentFactory != null ? CurrentFactory.CreatePrincipal(sp, c) : new StandalonePrincipal(sp, c);
		}

		/// <summary>
		/// Create a basic principal.
		/// </summary>
		/// <param name="name">The principal name.</param>
		/// <returns>The <see cref="ISecurityPrincipal">principal</see> instance.</returns>
		public static ISecurityPrincipal CreateBasicPrincipal(string name)
		{
			return new BasicPrincipal(name);
		}

		/// <summary>
		/// Create an anonymous principal.
		/// </summary>
		/// <returns>The <see cref="ISecurityPrincipal">principal</see> instance for anonymous.</returns>
		public static ISecurityPrincipal CreateAnonymousPrincipal()
		{
			return new AnonymousPrincipal();
		}
	}
}
