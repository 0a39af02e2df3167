/*
 * Adds an awaitable read to the shared source, taking the same inherited lock as the synchronous
 * read so the two kinds of reader never interleave.
 */
using System.IO;
using System.Threading.Tasks;

namespace Common
{
    /// <summary>
    /// A multiplexed source whose readers also read asynchronously from the base stream.
    /// </summary>
    public class MultiplexStreamSourceAsync : MultiplexStreamSource, IMultiplexStreamSourceAsync
    {
        public MultiplexStreamSourceAsync(Stream basestream, bool closeonlastreader) : base(basestream, closeonlastreader)
        {
        }

        public async Task<int> ReadAcquiredStreamAsync(long position, byte[] buffer, int offset, int count)
        {
            await _lock.WaitAsync();
            try
            {
                // Seeking and reading stay inside one lock hold; another reader could otherwise
                // move the shared position between them.
                _base.Position = position;
                return await _base.ReadAsync(buffer, offset, count);
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}
