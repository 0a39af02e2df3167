/*
 * Reads numbers, and byte buffers of a given length, from a source.
 */
namespace Common
{
	public interface INBReader
	{
		long ReadNumber();
		byte[] ReadBuffer(long bytelength);
	}
}
