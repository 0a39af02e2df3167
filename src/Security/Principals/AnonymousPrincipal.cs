/*
 * Name-only principal called anonymous, whose name counts as trusted.
 */
namespace Security.Principals
{
	class AnonymousPrincipal : BasicPrincipal
	{
		public override bool IsTrustedName {
			get { return true; }
		}

		public AnonymousPrincipal() : base("anonymous") {}
	}

}
