/*
 * Returns a cookie container chosen by URI and an untyped identity.
 */
using System.Net;

namespace Common
{
	public interface ICookieContainerFactory
	{
		CookieContainer GetContainer(string uri, object identity);
	}
}
