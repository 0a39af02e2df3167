/*
 * Sends a control request to each contingent node known to the context, collects the replies and
 * converts the merged result into an output stream. The first Transact checks that Action is set
 * and moves to Working, whose entry sends one relay message per recipient and records each
 * recipient as pending. Each response is decoded on a separate task, and a decode failure is
 * logged but still counts as that node's reply. When the pending set empties, post-processing runs
 * for the action and the operation ends Succeeded, or Failed if conversion throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Common;

using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Consensus.Client.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Statistics;
using BRIVOTEC.Exceptions;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Consensus.Serialization;

namespace BRIVOTEC.Consensus.Client.Operations.Abstract
    {
    public class ControlOperation : Operation
        {


        /// <summary>
        /// Deferred because Context is assigned after construction; it is first read when Working
        /// is entered.
        /// </summary>
        private readonly Lazy<IEnumerable<NetworkAddress>> _recipients;
        /// <summary>
        /// Lazy caches the first merge, so ConsensusStatistics must not be read before all replies
        /// are captured or it keeps a partial result.
        /// </summary>
        private readonly Lazy<ConsensusStatisticsDataSet> _csstat;
        /// <summary>
        /// Addresses still owed a reply, locked on the set itself; the removal that empties it
        /// triggers post-processing.
        /// </summary>
        private readonly HashSet<NetworkAddress> _pending;
        private readonly List<Object> _results;

        public String Action { get; set; }

        public ConsensusStatisticsDataSet ConsensusStatistics => _csstat.Value;

        public String Format { get; set; }

        public override String OperationName => "CONTROL";

        public String OutputContentType { get; private set; }

        public MemoryStream Output { get; set; }

        protected IEnumerable<NetworkAddress> Recipients => _recipients.Value;

        public ControlOperation()
            {
            _recipients = new Lazy<IEnumerable<NetworkAddress>>(ValidateRecipients);
            _pending = new HashSet<NetworkAddress>();
            _results = new List<Object>();
            _csstat = new Lazy<ConsensusStatisticsDataSet>(ValidateContingentStatisticsDataSet);
            }

        protected override Boolean ShowVerbose => false;

        protected override Boolean ShowState => false;

        private IEnumerable<NetworkAddress> ValidateRecipients()
            {
            return Context.ContingentNodes;
            }

        private ConsensusStatisticsDataSet ValidateContingentStatisticsDataSet()
            {
            return StatisticsConverter.MergeConsensusStatistics(_results.OfType<StatisticsSummary>());
            }

        protected override void EnterState(StateBase sold, StateBase snew)
            {
            base.EnterState(sold, snew);
            if (snew is Working) { OnEnterWorking(); return; }
            }

        private void OnEnterWorking()
            {
            var recipients = this.Recipients;
            // With no recipients nothing is sent and _pending stays empty, so ReportResponse never
            // runs; post-processing is then started here directly.
            var sent = false;
            foreach (var recipient in recipients)
                {
                var relayMessage = new RelayMessage();
                relayMessage.Type = new MessageType(MessageKind.ControlInterface);
                relayMessage.Recipient = recipient;
                var request = new ControlRequestHeader();
                request.Action = this.Action;
                ControlFrameSerializer.Serialize(relayMessage.Body, request);
                relayMessage.Body.Flush();
                // The recipient is recorded before Send so that a reply arriving right after the
                // send finds it there to remove.
                _pending.Add(recipient);
                Send(relayMessage);
                sent = true;
                }
            if (!sent) { PostProcessing(); }
            }

        protected override void OnTransactBefore()
            {
            base.OnTransactBefore();

            // Only the first Transact validates and starts; a blank Action throws to the Transact
            // caller with the state still Initial and nothing sent.
            if (State is Initial)
                {
                if (String.IsNullOrWhiteSpace(this.Action)) { throw new ArgumentException("E4784-08: CUBE operation CONTROL requires [Action] parameter."); }
                SetState(new Working());
                }
            }

        protected override void OnTransact(Message message)
            {
            if (message is RelayMessage response && response.IsResponse)
                {
                // Decoding runs off the Transact call; any exception from ReceiveResponse is
                // pruned, logged and reported as that sender's reply, so one bad node does not
                // stall completion.
                _ = Task.Factory.StartNew(() =>
                {
                    this.ReceiveResponse(response);
                }).ContinueWith(t =>
                {
                    Exception exception = t.Exception;
                    if (exception != null)
                        {
                        exception = exception.PruneToSignificant();
                        Warning(true, "W4772-12: CCCI error response: " + exception.Message, exception);
                        this.ReportResponse(response.Sender, exception);
                        }
                });
                return;
                }
            base.OnTransact(message);
            }

        private void ConvertConsensusStatistics()
            {
            // Format matching is exact and case-sensitive, with or without a leading dot, and null
            // selects XML. For example, "SVG" reaches default, and its NotSupportedException is
            // caught by PostProcessing, which fails the operation.
            switch (Format)
                {
                case "svg":
                case ".svg":
                    {
                    OutputContentType = "image/svg+xml";
                    Output = Output ?? new MemoryStream();
                    StatisticsConverter.ConvertConsensusStatisticsToFlower(Output, ConsensusStatistics);
                    return;
                    }
                case "xml":
                case ".xml":
                case null /* encoded XML is implied as default */ :
                    {
                    OutputContentType = "application/xml";
                    Output = Output ?? new MemoryStream();
                    ConsensusStatistics.WriteXml(Output);
                    return;
                    }
                default:
                    {
                    throw new NotSupportedException("E4784-01: CCCI format " + Format.Quote() + " was not supported.");
                    }
                }
            }

        private void ReceiveResponse(RelayMessage message)
            {
            Object responsebody = null;
            // The header is read first and the payload then from the same body stream. A body that
            // is not a control response throws, as does one carrying an error message, and both
            // exceptions land in the task continuation.
            var response = ControlFrameSerializer.Deserialize(message.Body) as ControlResponseHeader;
            if (response != null)
                {
                var errorMessage = response.ErrorMessage;
                if (errorMessage != null)
                    {
                    throw new ApplicationException(errorMessage);
                    }
                switch (response.ContentType)
                    {
                    case "statistics-summary":
                        {
                        this.CaptureResult(StatisticsSummarySerializer.Deserialize(message.Body));
                        break;
                        }
                    default:
                        {
                        Warning(true, "W4772-16: CCCI content-type " + response.ContentType.Quote() + " was not supported.");
                        break;
                        }
                    }
                Trace(ShowVerbose, "W4772-11: CCCI got " + response.ContentType.Quote() + " response:", response.ToDebugString(), responsebody.ToDebugString());
                ReportResponse(message.Sender);
                return;
                }
            throw new ApplicationException("E4772-10: CCCI expected control-response.");
            }

        private void ReportResponse(NetworkAddress sender, Exception error = null)
            {
            var postprocess = false;
            // Remove returns false for a stray or repeated sender, so post-processing cannot start
            // twice, and it runs outside the lock. Example: with two recipients, the first reply
            // leaves one pending and the second empties the set.
            lock (_pending) { if (_pending.Remove(sender) && _pending.Count == 0) { postprocess = true; } }
            if (postprocess) { PostProcessing(); }
            }

        private void CaptureResult(Object result)
            {
            lock (_results)
                {
                Trace(ShowVerbose, "M4784-09: CCCI capture [" + result + "] ...");
                _results.Add(result);
                }
            }

        private void PostProcessing()
            {
            try
                {
                // Any action other than consensus-statistics only logs a warning and still
                // succeeds, leaving Output untouched.
                switch (Action)
                    {
                    case "consensus-statistics":
                        {
                        ConvertConsensusStatistics();
                        break;
                        }
                    default:
                        {
                        this.Warning(true, "W4773-03: CUBE operation CONTROL no post-processing for action " + Action.Quote() + ".");
                        break;
                        }
                    }
                // Succeeded is set after conversion, so Output and OutputContentType are filled
                // before Completed fires.
                SetState(new Succeeded());
                }
            catch (Exception e)
                {
                SetFailed(e);
                }
            }

        private class Working : StateBase
            {
            }
        }
    }
