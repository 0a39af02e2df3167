/*
 * Supplies an access token string asynchronously.
 */
using System.Threading.Tasks;


namespace DRATAVEL.Security
{
	public interface IAccessTokenFactory
	{
		Task<string> GetToken();
	}
}
