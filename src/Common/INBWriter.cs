/*
 * Writes numbers and byte buffers, the counterpart of INBReader.
 */
namespace Common
{
	public interface INBWriter
	{
		void WriteNumber(long number);
		void WriteBuffer(byte[] buffer);
	}
}
