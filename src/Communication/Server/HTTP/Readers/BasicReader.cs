/*
 * Passes a fixed number of body bytes to a handler and stops once that count is used up. The
 * budget comes either from the request's content length with its ProcessContent, or from a
 * caller-given count and callback. Each ProcessData call forwards at most the remaining bytes and
 * advances the caller's offset by the amount forwarded.
 */
using Common;
using Communication.Server.HTTP.Implementation;
using System;

namespace Communication.Server.HTTP.Readers
{
    public class BasicReader : HttpContentReader
    {
        private Int32 _contentlength;
        private Int32 _remaining;

        public override Boolean IsCompleted => _remaining <= 0;

        public Action<Byte[], Int32, Int32> ProcessBytes { get; set; }

        public BasicReader(HttpLocalRequest request)
        {
            _remaining = _contentlength = request.ContentLength;
            ProcessBytes = (Byte[] buffer, Int32 offset, Int32 bytes) => request.ProcessContent(buffer, offset, bytes);
        }

        public BasicReader(Int32 bytes, Action<Byte[], Int32, Int32> process)
        {
            _remaining = _contentlength = bytes;
            ProcessBytes = process;
        }

        public override void ProcessData(Byte[] buffer, ref Int32 offset, Int32 bytes)
        {
            // Clamping leaves any bytes past the body unconsumed. With 10 remaining and 25
            // offered, 10 are forwarded and offset moves by 10.
            bytes = Math.Min(bytes, _remaining);
            ProcessBytes.Invoke(buffer, offset, bytes);
            offset = offset + bytes;
            _remaining -= bytes;
        }
    }
}
