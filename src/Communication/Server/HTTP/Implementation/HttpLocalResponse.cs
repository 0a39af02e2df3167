/*
 * Holds the status of the response to one HttpLocalRequest and passes its output work to the base
 * class state machine as queued events. FinishWrite ends writing. The connection side pulls
 * encoded header and body bytes with ReadEncodedHeader and ReadContent, each blocking until its
 * event completes. Cleanup or Dispose queue the final cleanup.
 */
using Common;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Implementation.Context;
using Communication.Server.HTTP.Implementation.Response;
using System;
using System.Text.RegularExpressions;

namespace Communication.Server.HTTP.Implementation
{
    public class HttpLocalResponse : HttpResponse0Z, IDisposable
    {
        protected sealed override HttpContextLocal Context => _request.Context;
        protected sealed override HttpLocalRequest Request => _request;
        private readonly HttpLocalRequest _request;

        private enum ContentState
        {
            initial,
            user,
            write,
            header,
            read,
        }

        private string _status;
        private int _statuscode;

        public override string ContentType { get; set; }

        public override string Status
        {
            get => _status;
            // Status text must be a three-digit code, a space and a reason: "404 Not Found" sets
            // code 404, while "404" alone throws ArgumentException.
            set => ParseStatus(value);
        }
        public override int StatusCode
        {
            get => _statuscode;
            // The status text is derived from the code through HttpStatusCodeMap.
            set => SetStatus(value);
        }

        public override string StatusDescription
        {
            get => HttpStatusCodeMap.TranslateStatus(_statuscode);
            set => throw new NotSupportedException();
        }

        protected override bool IsChunkedTransferEncodingSupported => true;
        public override bool HeadersWritten { get; }
        public override bool BufferOutput { get; set; }

        private Regex _rxstatus = new Regex("^([0-9]{3}) [A-Za-z0-9\\- ]+$");

        public HttpLocalResponse(HttpLocalRequest request)
        {
            _request = request ?? throw new ArgumentNullException();
            ParseStatus("200 OK");
        }

        public override void Redirect(string url)
        {
            // Only sets the status and the Location header; the response is not ended here.
            StatusCode = 302;
            AddHeader("Location", url);
        }

#region Interaction with Response State Machine
        internal void FinishWrite() =>
            QueueEvent(new WriteFinishEvent());
        /// <summary>
        /// Blocks until the state machine handles the event, then returns the byte count it
        /// produced.
        /// </summary>
        internal int ReadEncodedHeader(byte[] buffer, int offset, int count) =>
            QueueEvent(new ReadHeaderEvent(buffer, offset, count)).WaitAndValidate().Result;
        internal int ReadContent(byte[] buffer, int offset, int count) =>
            QueueEvent(new ReadContentEvent(buffer, offset, count)).WaitAndValidate().Result;
       internal void Cleanup() =>
            QueueEvent(new CleanupEvent());
#endregion

#region Actual HttpResponse method overrides and helpers

        private void SetStatus(int statuscode)
        {
            _statuscode = statuscode;
            _status = HttpStatusCodeMap.TranslateStatus(_statuscode);
        }
        private void ParseStatus(string status)
        {
            var match = _rxstatus.Match(status);
            if ( ! match.Success )
                throw new ArgumentException("specified HTTP status is invalid.");
            _statuscode = int.Parse(match.Groups[1].Value);
            _status = status;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Queues the same CleanupEvent that Cleanup does.
            QueueEvent(new CleanupEvent());
        }
#endregion
    }
}
