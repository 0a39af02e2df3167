/*
 * Answers a relay control request by returning a response message at once while a background task
 * fills its body. The task reads a control request header from the input, dispatches on its
 * action, and writes either a statistics frame or an error header into the output body before
 * flushing it. The only supported action, consensus-statistics, writes a content-type header
 * followed by a serialized statistics summary computed for the node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Common;
using Common.Stateful;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Consensus.Statistics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using DRATAVEL.Network.Abstract;
using static Common.Log;

namespace BRIVOTEC.Consensus
{
    class ContingentControlHandler : StatefulObject
    {
        public ContingentControlHandler(NetworkConsensusNode node)
        {
            Node = node;
        }

        public NetworkConsensusNode Node { get; }

        /// <summary>
        /// This is an iterator, so nothing here runs and no background task starts until the caller
        /// begins enumerating; the single response is then yielded while its body may still be
        /// being written.
        /// </summary>
        public IEnumerable<BRIVOTEC.Network.Message> ReceiveMessage(IFunctionCallContext context, RelayMessage input)
        {
            var output = MessageFactory.CreateResponse(input);
            var response = new ControlResponseHeader();

            // Operate contingent control processing asynchronously.
            Task.Factory.StartNew(new Action(() =>
            {
                Process(context, input, output);
            }));

            yield return output;
        }

        void Process(IFunctionCallContext context, RelayMessage input, RelayMessage output)
        {
            try
            {
                // The as cast yields null for a frame of any other header type, which falls
                // through to the E4772-06 error below.
                var request = ControlFrameSerializer.Deserialize(input.Body) as ControlRequestHeader;
                if (request != null)
                {
                    switch (request.Action)
                    {
                        case "consensus-statistics":
                            ContingentStatisticsFromUrn(output.Body);
                            break;
                        // A request with no action gets its own error message, separate from an
                        // unknown action.
                        case null:
                            throw new NotSupportedException("E4784-06: CCCI control action required.");
                        default:
                            throw new NotSupportedException("E4772-07: CCCI control action " + request.Action.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
                    }

                    Trace(false, "M4772-14: CUBE contingent CONTROL processing completed " + output.Body.TotalBytesSent + " bytes.");
                }
                else
                {
                    throw new NotSupportedException("E4772-06: CCCI control request expected.");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the unsupported-action exceptions thrown above, is
                // reported to the remote side as a response header carrying the error message,
                // written to the same body.
                var eX = ex.PruneToSignificant();
                Warning(true, "W4784-10: CUBE contingent CONTROL failed: " + eX.Message, eX);

                var response = new ControlResponseHeader();
                response.ErrorMessage = eX.Message;
                ControlFrameSerializer.Serialize(output.Body, response);
            }

            // Flush asynchronous send stream.
            output.Body.Flush();
        }

        // Inject "statistics-summary header into the output stream.
        void ContingentStatisticsFromUrn(Stream output)
        {
            // Build frame header.
            var response = new ControlResponseHeader();

            // Compute summary.
            var summary = StatisticsComputer.ComputeStatistics(Node);

            Trace(false, "M4772-09: CCCI statistics found " + summary.Buckets.Length + " bucket(s):", summary.ToDebugString());

            // Write inner IP body content type.

            const string ContentType = "statistics-summary";
            // The header naming the content type is serialized first so the reader knows how to
            // decode the summary bytes that follow it.
            response.ContentType = ContentType;
            ControlFrameSerializer.Serialize(output, response);

            // Write inner IP body content.

            StatisticsSummarySerializer.Serialize(output, summary);
        }
    }
}
