/*
 * Runs one MANIFEST exchange. On the first pre-transaction call in the Initial state, it moves to
 * Working and sends a relay whose body holds a serialized header (action and content type)
 * followed by the RequestContent bytes. A MANIFEST relay arriving through OnTransact is read back
 * the same way: the header comes first and the rest of the body is the content. The results are
 * stored in ResponseContentType and ResponseContent, and the operation succeeds. A failure on
 * either side is logged and passed to SetFailed. Action defaults to "register".
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using System;
using System.IO;
using static Common.ExceptionExtensions;

namespace BRIVOTEC.Consensus.Client.Operations
{
    public class ManifestOperation : Operation
    {
        public string Action { get; set; }

        public byte[] RequestContent { get; set; }

        public string RequestContentType { get; set; }

        public byte[] ResponseContent { get; private set; }

        public string ResponseContentType { get; private set; }

        public override string OperationName { get { return "MANIFEST"; } }

        public ManifestOperation()
        {
            Action = "register";
        }

        protected override void OnTransactBefore()
        {
            // Only the first call, made while still Initial, sends; later calls find Working or a
            // final state and do nothing.
            if (State is Initial)
            {
                // Working is set before the send starts, so the Initial check fails on any later
                // call even while the async send is still running.
                SetState(new Working());
                SendManifestRequest();
            }
        }

        protected override void OnTransact(BRIVOTEC.Network.Message message)
        {
            // Only MANIFEST relays are consumed here; any other message, including other relay
            // kinds, falls through to the base handling.
            if (message is RelayMessage relay && relay.Type.Kind == MessageKind.MANIFEST)
            {
                ReceiveManifestResponse(relay);
                return;
            }

            base.OnTransact(message);
        }

        /// <summary>
        /// Async void: exceptions cannot reach the caller, so every failure is caught below,
        /// logged as a warning and fails the operation.
        /// </summary>
        private async void SendManifestRequest()
        {
            RelayMessage request = null;

            try
            {
                var r = new ManifestMessageHeader();
                r.ContentType = RequestContentType;
                r.Action = Action;

                request = new RelayMessage();
                request.Sender = Context.Address;
                request.Type = new MessageType(MessageKind.MANIFEST);
                // The header is written into the body before any content, matching the
                // Deserialize-then-copy order in ReceiveManifestResponse.
                ManifestHeaderSerializer.Serialize(r, request.Body);

                // The message is handed to Send before its content is copied, so the content is
                // streamed into the body after sending has begun and the flush pushes out the
                // rest.
                Send(request);

                // A null RequestContent makes the MemoryStream constructor throw, which lands in
                // the catch and fails the operation.
                using (var stream = new MemoryStream(RequestContent))
                    await stream.CopyToAsync(request.Body);

                await request.Body.FlushAsync();
            }
            catch (Exception e)
            {
                Warning(true, "W5242-09: manifest request sending failed.", e);
                SetFailed(e);
            }
        }

        private async void ReceiveManifestResponse(RelayMessage relay)
        {
            MemoryStream buffer = null;

            try
            {
                // Deserialize consumes the header, leaving the body positioned at the content that
                // the copy below reads to the end.
                var r = ManifestHeaderSerializer.Deserialize(relay.Body);

                ResponseContentType = r.ContentType;
                buffer = new();
                await relay.Body.CopyToAsync(buffer);

                // ToArray returns a copy, so disposing the buffer in finally leaves
                // ResponseContent intact.
                ResponseContent = buffer.ToArray();
                SetState(new Succeeded());
            }
            catch (Exception e)
            {
                Warning(true, "W5242-10: manifest response parsing failed.", e);
                SetFailed(e);
            }
            finally
            {
                buffer?.Dispose();
            }
        }

        private class Working : StateBase
        {
            public Working() { }
        }
    }
}
