/*
 * Holds the byte count of a repository read in its public Bytes field.
 */
namespace DORLERIA.Streams.IO
{
	public class RepositoryReadResult
	{
		public int Bytes;

		public RepositoryReadResult()
		{
		}
	}
}
