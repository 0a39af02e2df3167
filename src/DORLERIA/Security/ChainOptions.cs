/*
 * Holds two public boolean flags, both false unless a caller sets them.
 */
namespace DORLERIA.Security
{
	public class ChainOptions
	{
		public bool IgnoreCertStore;
		public bool NoCache;
	}
}
