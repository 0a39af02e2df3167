/*
 * Creates the security provider by asking ObjectFactory for an ISecurityProvider.
 */
using Common;

namespace BRIVOTEC.Security
{
	public static class SecurityFactory
	{
		public static ISecurityProvider CreateProvider()
		{
			return ObjectFactory.CreateInstance<ISecurityProvider>();
		}
	}
}
