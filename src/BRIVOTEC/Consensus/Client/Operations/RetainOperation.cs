/*
 * Runs a RETAIN request against the consensus cluster in one of two ways, chosen by Action. The
 * listing actions send one serialized RetentionRequest to each contingent node, match each reply
 * to its request by timestamp, and merge the replies: policies by policy key, and stream statuses
 * by position in Parameters. Every other action fans out into one SingleRetainOperation per
 * affected stream key, run by the base multi-mastered operation. In listing mode the operation
 * succeeds once every contingent node has answered, and Policies and Results then expose the
 * merged view, built on first read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Common.Collections;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Client.Operations.Single;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using DRATAVEL.Data;
using DRATAVEL.Serialization;
using Serialization.S4450;

namespace BRIVOTEC.Consensus.Client.Operations;

public class RetainOperation : MultiMasteredOperation<SingleRetainOperation>
    {
    /// <summary>
    /// Selects the fan-out mode (see IsMultiKeyOperation) and is copied into every request and
    /// every single-key operation.
    /// </summary>
    public RetentionAction Action { get; set; }

    /// <summary>
    /// Stream keys to act on in multi-key mode; if it or its StreamKeys is null, the operation
    /// succeeds at once without sending anything.
    /// </summary>
    public StreamKeySet? Affected { get; set; }

    public override string OperationName => "RETAIN";

    /// <summary>
    /// Each read returns a new copy, so editing the returned list changes nothing; assign a list to
    /// replace the contents, and assigning null leaves it empty.
    /// </summary>
    public List<RetentionParameters> Parameters
        {
        get => _parameters.ToList();
        set => SetParameters(value);
        }

    /// <summary>
    /// The Lazy snapshot is built on first read and kept, so reading it before all nodes have
    /// answered fixes a partial result for good.
    /// </summary>
    public IEnumerable<RetentionPolicyStatus> Policies => _policies.Value;

    /// <summary>
    /// One entry per Parameters position that any node reported, cached on first read like
    /// Policies.
    /// </summary>
    public IEnumerable<RetentionResult> Results => _results.Value;

    private IS4450Serializer Serializer => SELRARIASerializer.Instance;
    /// <summary>
    /// Contingent nodes that have not yet answered; CompletePending empties it under _syncroot.
    /// </summary>
    private OrderedSet<NetworkAddress> Pending { get; } = new();
    private readonly List<RetentionParameters> _parameters;
    /// <summary>
    /// Timestamps of sent requests. A reply is accepted only while its RequestTimestamp is still
    /// here, and the match removes it, so a second reply to the same request is rejected.
    /// </summary>
    private readonly HashSet<DateTime> _requestspending = new();
    /// <summary>
    /// Policies merged across nodes, keyed by the PolicyKey byte array through ByteArrayComparer
    /// rather than the default reference equality of arrays.
    /// </summary>
    private readonly Dictionary<byte[], RetentionPolicyStatus> _polagg;
    private readonly Lazy<RetentionPolicyStatus[]> _policies;
    private readonly Lazy<RetentionResult[]> _results;
    /// <summary>
    /// One aggregator per Parameters index, grown on demand as replies arrive.
    /// </summary>
    private readonly List<ResultAggregator> _resultagg;

    public RetainOperation()
        {
        _polagg = new Dictionary<byte[], RetentionPolicyStatus>(new ByteArrayComparer());
        _policies = new Lazy<RetentionPolicyStatus[]>(() => ValidatePolicies().ToArray());
        _results = new Lazy<RetentionResult[]>(() => ValidateResults().ToArray());
        _parameters = new List<RetentionParameters>();
        _resultagg = new List<ResultAggregator>();
        }

    /// <summary>
    /// Verbose request and response tracing is also turned on by the RETAIN trace flag alone.
    /// </summary>
    protected override bool ShowVerbose => base.ShowVerbose ||
        ClassTrace.IsTraceEnabled(typeof(ContingentRETAINOperationTraceFlag));

    /// <summary>
    /// Builds one RetentionResult per aggregator, in Parameters order, whose StreamInfos holds
    /// every distinct stream status gathered for that position.
    /// </summary>
    private IEnumerable<RetentionResult> ValidateResults()
        {
        foreach (ResultAggregator ra in _resultagg)
            {
            RetentionResult r = new();

            r.StreamInfos = ra.StreamStatus.ToList();

            yield return r;
            }
        }

    private IEnumerable<RetentionPolicyStatus> ValidatePolicies()
        {
        return _polagg.Values;
        }

    /// <summary>
    /// Work starts only from the Initial state, so later calls do nothing here.
    /// </summary>
    protected override void OnTransactBefore()
        {
        if (State is Operation.Initial)
            {
            // PolicyListing and StreamListing go to every contingent node; any other action needs
            // affected keys and runs one single operation per key.
            if (IsMultiKeyOperation())
                {
                if (Affected?.StreamKeys is { } keys)
                    {
                    // Creates one SingleRetainOperation per key; completion is then left to the
                    // base multi-mastered operation.
                    AddPending(keys.Select(CreateOperation));

                    FlushPending();
                    }
                else
                    SetState(new Operation.Succeeded());
                }
            else
                {
                //
                // Send requests to all contingent nodes...
                //
                Pending.AddRange(Context.ContingentNodes);

                // Each call runs synchronously up to its first await, so each request is
                // registered and handed to Send before the loop moves on.
                foreach (NetworkAddress lna in Pending)
                    SendRetentionRequestToNode(lna);

                SetState(new Collecting());
                }
            }
        }


    /// <summary>
    /// Outside Collecting, and for any message that is rejected, handling falls through to the base
    /// class.
    /// </summary>
    protected override void OnTransact(BRIVOTEC.Network.Message message)
        {
        bool handled = false;

        if (State is Collecting)
            {
            // The reply is matched by its RequestTimestamp against _requestspending, and the match
            // consumes the entry.
            if (DequeuePendingRequest(message))
                {
                if (message is RelayMessage relay)
                    {
                    ReceiveRetentionResponse(relay);
                    handled = true;
                    }
                else
                    Warning(true, $"W5245-13: unsupported message [{message}].");
                }
            else
                Warning(true, $"W5245-12: unexpected message [{message}].");
            }

        if (!handled)
            base.OnTransact(message);
        }

    protected override void OnCompleted()
        {
        base.OnCompleted();
        }

    /// <summary>
    /// Fire-and-forget: nothing is returned, and any exception moves the whole operation to a
    /// failed state through SetFailed.
    /// </summary>
    private async void SendRetentionRequestToNode(NetworkAddress lna)
        {
        try
            {
            RelayMessage message;
            RetentionRequest request = new();

            // Parameters yields a fresh copy, so later edits to the operation do not change a
            // request that is already built.
            request.Parameters = Parameters;
            request.Action = Action;

            Trace(ShowVerbose, "R5245-14: CUBE operation RETAIN request:", request.ToDebugString());
            
            message = new RelayMessage((RelayStream)null!);
            message.Body.EnableSpooling();
            // This timestamp identifies the request; replies must carry it back as
            // RequestTimestamp to be accepted.
            message.Timestamp = UniqueTimeSource.GetUniqueTime();
            message.Type = new(MessageKind.RETAIN);
            message.Sender = Context.Address;
            message.Recipient = lna;

            Serializer.SerializeToStream(message.Body, request);

            // Registered before Send so that a reply arriving quickly still finds its timestamp.
            RegisterPendingRequest(message);

            Send(message);

            await message.Body.FlushAsync();
            }
        catch (Exception x)
            {
            SetFailed(x);
            }
        }


    /// <summary>
    /// The sender is read before the first await. Once the body is buffered and deserialized,
    /// results and policies are merged and the sender is marked as answered. Any exception fails
    /// the operation, and that node stays pending.
    /// </summary>
    private async void ReceiveRetentionResponse(RelayMessage relay)
        {
        MemoryStream? buffer = null;
        NetworkAddress sender = relay.Sender;

        try
            {
            buffer = new MemoryStream();
            await relay.Body.CopyToAsync(buffer);
            buffer.Position = 0;

            RetentionResponse resp = Serializer.DeserializeFromStream<RetentionResponse>(buffer);

            Trace(ShowVerbose, $"R5245-14: CUBE operation RETAIN response {buffer.Length} bytes from {sender.ToPrintableString()}:", resp.ToDebugString());

            // Data is merged before the node is marked as answered, so Succeeded is set only after
            // the last node's data is in.
            AggegateResults(resp.Results);
            AggregatePolicies(resp.Policies, sender);

            // True when this reply leaves no node pending.
            if (CompletePending(sender))
                SetState(new Operation.Succeeded());
            }
        catch (Exception x)
            {
            SetFailed(x);
            }
        finally
            {
            buffer?.Dispose();
            }
        }

    /// <summary>
    /// The first status seen for a policy key is kept, with Origin set to the sender; each later
    /// node reporting the same key only appends itself to Origin. Example: nodes A then B report
    /// key K, so K's Origin becomes "A,B" and B's other fields are dropped.
    /// </summary>
    private void AggregatePolicies(List<RetentionPolicyStatus>? policies, NetworkAddress sender)
        {
        if (policies is not null)
            {
            Trace(true, LogSeverity.highlight, $"M5246-03: @AggregatePolicies from {sender.ToPrintableString()}:", policies.ToDebugString());

            // Locked because replies from different nodes may be processed concurrently.
            lock (_polagg)
            foreach (RetentionPolicyStatus rps in policies)
                {
                if (_polagg.TryGetValue(rps.PolicyKey!, out RetentionPolicyStatus? combo))
                    {
                    combo.Origin = $"{combo.Origin},{sender.ToPrintableString()}";
                    }
                else
                    {
                    rps.Origin = sender.ToPrintableString();

                    _polagg.Add(rps.PolicyKey!, rps);
                    }
                }
            }
        }

    /// <summary>
    /// Pairs results with Parameters by position: the i-th result of every reply goes to aggregator
    /// i. Example: a reply with two results feeds aggregators 0 and 1, creating either one if it is
    /// missing.
    /// </summary>
    private void AggegateResults(IEnumerable<RetentionResult>? results)
        {
        if (results is not null)
            {
            int i = 0;

            foreach (RetentionResult res in results)
                {
                GetResultAggregator(i++).Aggregate(res);
                }
            }
        }

    /// <summary>
    /// Called with indices in order from 0, so each call adds at most one aggregator, built from
    /// the Parameters entry at the same index. Parameters must hold at least index+1 entries;
    /// otherwise the indexer throws and the reply fails the operation.
    /// </summary>
    private ResultAggregator GetResultAggregator(int index)
        {
        ResultAggregator ra;

        lock (_resultagg)
            {
            while (_resultagg.Count <= index)
                {
                _resultagg.Add(new ResultAggregator(_parameters[index]));
                }

            ra = _resultagg[index];
            }

        return ra;
        }

    private void AggregateStreamStatus(IEnumerable<RetentionStreamStatus> rsslist)
        {
        }

    /// <summary>
    /// Only the two listing actions go to the contingent nodes; every other value is handled per
    /// key.
    /// </summary>
    private bool IsMultiKeyOperation()
        {
        return Action switch
            {
            RetentionAction.PolicyListing => false,
            RetentionAction.StreamListing => false,
            _ => true
            };
        }

    /// <summary>
    /// The child gets the same Action and its own copy of Parameters.
    /// </summary>
    private SingleRetainOperation CreateOperation(byte[] key)
        {
        return new SingleRetainOperation(ConsensusKeyFactory.FromBytes(key), Action, Parameters);
        }

    /// <summary>
    /// Marker state: requests are out and replies are being matched.
    /// </summary>
    private sealed class Collecting : Operation.StateBase
        {
        public Collecting()
            {
            }
        }

    /// <summary>
    /// Collects the distinct stream statuses reported for one Parameters entry across all nodes.
    /// </summary>
    private class ResultAggregator
        {
        public RetentionParameters Parameters { get; }

        public IEnumerable<RetentionStreamStatus> StreamStatus => _rssagg.Values;

        private readonly Dictionary<byte[], RetentionStreamStatus> _rssagg;

        public ResultAggregator(RetentionParameters parameters)
            {
            Parameters = parameters;
            _rssagg = new Dictionary<byte[], RetentionStreamStatus>(new ByteArrayComparer());
            }

        /// <summary>
        /// The first status for a stream key wins, and later ones with the same key are ignored; a
        /// null StreamInfos adds nothing.
        /// </summary>
        public void Aggregate(RetentionResult rr)
            {
            lock (_rssagg)
                {
                if (rr.StreamInfos is not null)
                    {
                    foreach (RetentionStreamStatus rss in rr.StreamInfos)
                        {
                        if (!_rssagg.TryGetValue(rss.StreamKey!, out RetentionStreamStatus? existing))
                            _rssagg.Add(rss.StreamKey!, rss);
                        }
                    }
                }
            }
        }

    private void RegisterPendingRequest(RelayMessage message)
        {
        lock (_requestspending)
            _requestspending.Add(message.Timestamp);
        }

    /// <summary>
    /// Removing an address that is not pending does nothing; the method returns whether any node is
    /// still left.
    /// </summary>
    private bool CompletePending(NetworkAddress address)
        {
        lock (_syncroot)
            {
            Pending.Remove(address);

            return Pending.Count == 0;
            }
        }

    private bool DequeuePendingRequest(BRIVOTEC.Network.Message message)
        {
        bool success;

        lock (_requestspending)
            success = _requestspending.Remove(message.RequestTimestamp);

        return success;
        }

    /// <summary>
    /// Copies into the existing list instead of keeping the caller's list, so the caller's later
    /// edits do not leak in.
    /// </summary>
    private void SetParameters(List<RetentionParameters>? value)
        {
        _parameters.Clear();

        if (value is not null)
            {
            _parameters.AddRange(value);
            }
        }
    }
