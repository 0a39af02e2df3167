/*
 * Fetches the content stored under a consensus key into a caller-supplied stream. The mastered
 * base runs a backward query for locator entries. The locators found, with collections flattened,
 * fill a queue, and each entry into LocatorSelect takes the next one and sends a GET relay to its
 * location. A successful reply is copied into Content and ends in Succeeded, while a failed reply
 * returns to LocatorSelect. Locations are therefore tried in queue order until one works or the
 * queue is empty.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Storage.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Security;
using BRIVOTEC.Storage.Serialization;
using Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BRIVOTEC.Consensus.Client.Operations
{
    public class GetOperation : MasteredOperation
    {
        /// <summary>
        /// Pending locations, consumed one per LocatorSelect entry; an empty queue at that point
        /// fails the operation.
        /// </summary>
        private readonly Queue<StorageContentLocator> _locators;

        /// <summary>
        /// Must be set, writable and seekable before a reply arrives: it is truncated, filled and
        /// rewound to position 0.
        /// </summary>
        public Stream Content { get; set; }
        public override string OperationName => "GET";

        protected override bool ShowVerbose => base.ShowVerbose || ClassTrace.IsTraceEnabled(typeof(ContingentGETOperationTraceFlag));

        public GetOperation(ConsensusKey key) : base(key)
        {
            _locators = new Queue<Storage.Data.StorageContentLocator>();
        }

        protected override void EnterState(Operation.StateBase sold, Operation.StateBase snew)
        {
            base.EnterState(sold, snew);

            switch (snew)
            {
                case LocatorSelect _:
                    // State moves to ContentRetrieval before the request is sent, because only
                    // that state routes relay replies to GetReceive. Example: with two queued
                    // locators, a failure at the first re-enters LocatorSelect and tries the
                    // second; a second failure leaves the queue empty and fails with E4753-13.
                    if (0 < _locators.Count)
                    {
                        var locator = _locators.Dequeue();
                        SetState(new ContentRetrieval());
                        GetInitiate(locator);
                    }
                    else
                        SetFailed(new FileNotFoundException("E4753-13: content retrieval unsuccessful."));
                    break;
                default:
                    break;
            }
        }

        protected override QueryMessage CreateQuery()
        {
            var query = base.CreateQuery();
            query.Parameters = new DRATAVEL.Data.QueryParameters();
            // Asks only for entries of the locator content type, replacing any parameters from the
            // base query.
            query.Parameters.ContentType = LocatorContentType;
            query.Parameters.Direction = DRATAVEL.Data.QueryDirection.Backward;
            return query;
        }

        protected override void OnQueryComplete(MasteredOperation.Mastered mastered, QueryMessage queryresponse)
        {
            // Each extracted locator is flattened into the queue; an unsupported locator type
            // throws NotSupportedException out of this handler.
            var locators = ExtractContentLocators(queryresponse).ToList();
            if (0 < locators.Count)
            {
                Trace(ShowVerbose, $"M4769-06: CUBE operation GET found {locators.Count} locator(s):", locators.ToDebugString());
                foreach(var locator in locators)
                EnqueueLocators(locator);
                SetState(new LocatorSelect()); // proceed to content retrieval
            }
            else
                SetFailed(new FileNotFoundException("E4753-12: CUBE operation GET content locator not found."));
        }
        protected override void OnTransact(Message message)
        {
            switch (this.State)
            {
                case ContentRetrieval _:
                    switch (message)
                    {
                        case RelayMessage response:
                            GetReceive(response);
                            return;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
            base.OnTransact(message);
        }

        private void GetInitiate(StorageContentLocator locator)
        {
            // build and transmit request message
            RelayMessage relay = new RelayMessage
            {
                Type = new MessageType((ushort)DRATAVEL.Network.MessageType.GetCommand), //hotfix
                Timestamp = TimestampFactory.GetNextTimestamp(), // hotfix
                Recipient = locator.Location
            };

            // build relay message
            GetRelayParameters challenge = new GetRelayParameters
            {
                ContentKey = this.Key.Bytes
            };

            // The request body carries the key bytes and is flushed before the relay is sent.
            new StorageCommandSerializer().SerializeCommand(relay.Body, challenge);

            Trace(ShowVerbose, $"M4769-07: CUBE operation GET retrieve content from {locator.Location} ...");
            relay.Body.Flush();
            Send(relay);
        }

        private async void GetReceive(RelayMessage response)
        {
            try
            {
                // The result header is read first from the body; what remains in the body after it
                // is the content itself.
                switch (new StorageCommandSerializer().DeserializeResult(response.Body))
                {
                    // With no error message, Content is cleared before copying so no bytes from
                    // earlier use remain, and it is rewound afterwards so the caller reads from
                    // the start.
                    case GetRelayResult result when result.ErrorMessage == null:
                        // transcribe content as indicated in GET-RESULT
                        Content.SetLength(0);
                        await response.Body.CopyToAsync(Content);
                        Content.Position = 0;
                        Trace(ShowVerbose, $"M4769-12: CUBE operation GET received {Content.Length} bytes from {response.Sender.ToPrintableString()}.");
                        SetState(new Succeeded()); // proceed to termination
                        break;
                    case GetRelayResult result:
                        throw new ApplicationException($"E4769-09: CUBE operation GET host error: {result.ErrorMessage}");
                    default:
                        throw new ApplicationException($"E4769-07: CUBE operation GET expected relay-result.");
                }
            }
            catch (Exception x)
            {
                // Every failure, including a host error or an unexpected result, is logged and
                // sends the operation back to LocatorSelect for the next location.
                Warning(true, $"W4753-16: CUBE operation GET content retrieval failed: {x.Message}", x);
                SetState(new LocatorSelect()); // alt-path try another location; discard if no more
            }
        }
        /// <summary>
        /// Adds a single locator directly and walks a collection recursively, so nested collections
        /// end up as a flat queue in element order.
        /// </summary>
        private void EnqueueLocators(IContentLocator argument)
        {
            switch (argument)
            {
                case StorageContentLocator locator:
                    _locators.Enqueue(locator);
                    break;
                case Storage.Data.ContentLocatorCollection collection:
                    foreach(var element in collection.Elements)
                        EnqueueLocators(element);
                    break;
                default:
                    throw new NotSupportedException($"E4753-14: locator [{argument}] was not supported.");
            }
        }
        private class LocatorSelect : Operation.StateBase { }
        private class ContentRetrieval : Operation.StateBase { }
    }
}
