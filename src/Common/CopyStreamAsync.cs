using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Common
{
    /// <summary>
    /// Copies a source stream to a destination stream asynchronously. Run awaits the copy;
    /// Start runs it in the background. Either way the WhenCompleted callbacks get the error, or
    /// null on success.
    /// </summary>
    public class CopyStreamAsync
    {
        private readonly Stream _source;
        private readonly Stream _destination;
        private Action<Exception> _completed;

        public CopyStreamAsync(Stream source, Stream destination)
        {
            _source = source;
            _destination = destination;
        }

        public void WhenCompleted(Action<Exception> completed)
        {
            _completed += completed;
        }

        public void Start()
        {
            // The error reaches the WhenCompleted callbacks; the task itself is not observed.
            _ = Run(CancellationToken.None);
        }

        public async Task Run(CancellationToken cancellation)
        {
            try
            {
                await _source.CopyToAsync(_destination, cancellation);
            }
            catch (Exception ex)
            {
                _completed?.Invoke(ex);
                throw;
            }
            _completed?.Invoke(null);
        }
    }
}
