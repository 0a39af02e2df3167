/*
 * Query traversal direction; zero is Backward, so the default value goes backward.
 */
namespace DRATAVEL.Data
{
	public enum QueryDirection
	{
		Backward = 0,
		Forward = 1
	}
}
