/*
 * Pulls replication records for one consensus key in batches, from a destination chosen by the
 * subclass. On entering the working state, it reads the key's last-modified time from the local
 * database and sends the first request. Each response is buffered and its header is decoded. Any
 * records are written through the replication writer, and the next request is then sent with the
 * returned RID, until a response reports zero records and a completion event is queued. Failures
 * in either direction become error events instead of propagating.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Serialization;
using DRATAVEL.Replication;
using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using Serialization.S4450;

using Common;

namespace BRIVOTEC.Consensus.Replication
{
    internal abstract class PullReplicationObserver :
        ConsensusReplicationObserver
    {
        protected abstract NetworkAddress Destination { get; }
        protected ConsensusKey Key => Context.MasterList.ConsensusKey;
        /// <summary>
        /// The master is taken as the first entry of the master list; this throws if the list is
        /// empty.
        /// </summary>
        protected NetworkAddress MasterAddress => Context.MasterList.Members.First();
        /// <summary>
        /// Lower bound of the time window for every request; it is set once on entering the working
        /// state and not advanced between batches.
        /// </summary>
        protected DateTime LastRTS { get; private set; }
        private IS4450Serializer Serializer => ReplicationService.Serializer;

        public PullReplicationObserver(IReplicationContext context) : base(context) { }

        protected override bool Verbose => true;

        protected override void OnEnterWorking()
        {
            var repl = Context.Database.ReplicationStatus(
                Context.MasterList.ConsensusKey.Bytes);
            // The window starts after the last local modification, so only newer changes are
            // requested.
            LastRTS = repl.LastModified;
            SendReplicationRequest();
        }

        protected override void OnReceiveResponse(RelayMessage response)
            => ReceiveReplicationResponse(response);

        private async void SendReplicationRequest()
        {
            var request = ReplicationService.CreateReplicationRequest(
                Context.LocalAddress, Destination);

            // The window runs from LastRTS up to Context.LMM. LastRID carries the position
            // returned by the previous response, so consecutive requests continue where the last
            // batch ended.
            var p = new ConsensusReplicationParameters
            {
                Action = 0,
                ConsensusKey = Key.Bytes,
                RTSAfter = LastRTS,
                RTSBefore = Context.LMM,
                RID = LastRID,
            };

            Trace(Verbose,
                $"M4756-07: CUBE replication PULL key {p.ConsensusKey.To7String()} <---- [{p.RID}] (dT: {(p.RTSBefore - p.RTSAfter).TotalSeconds:0.0000000}s) from {Destination.ToPrintableString()} request ...",
                p.ToDebugString());

            try
            {
                // The request is handed to SendRequest before its body is written; the parameters
                // are then serialized into that body and flushed.
                SendRequest(request);
                request.Body.ForSerializer = true;
                ReplicationFrameSerializer.SerializeParameters(p, request.Body);
                await request.Body.FlushAsync();
            }
            catch (Exception x)
            {
                // Because this method is async void, the exception is turned into an event here;
                // otherwise it would escape to the synchronization context.
                QueueEvent(new ErrorEvent(x));
            }
        }

        private async void ReceiveReplicationResponse(RelayMessage message)
        {
            MemoryStream buffer = null;
            try
            {
                buffer = new MemoryStream();
                // The whole response body is copied into memory so that the header and the records
                // can be read in sequence from a seekable stream.
                await message.Body.CopyToAsync(buffer);

                // Rewinds so that deserialization starts at the header; the records follow it in
                // the same buffer.
                buffer.Position = 0;
                var rr = ReplicationFrameSerializer.DeserializeResult(buffer);

                Trace(Verbose,
                    $"M4755-17: CUBE replication PULL key {Key.To7String()} ----> [{rr.RID}] receiving {rr.NumberOfRecords} record(s)  ...",
                    rr.ToDebugString());

                LastRID = rr.RID;
                Result.RID = rr.RID;

                // A positive record count means more data may follow, so the batch is imported and
                // another request is issued. A count of zero ends the pull.
                if (0 < rr.NumberOfRecords)
                {
                    var result = DeserializeFromStream(buffer,rr.NumberOfRecords);

                    var wp = new ReplicationWriteParameters()
                        { Records = result.Records };

                    Trace(Verbose, LogSeverity.highlight,
                        $"M5210-10: CUBE replication PULL import {wp.Records.Count} record(s) ...",
                        wp.ToDebugString());

                    Context.Replication.GetReplicationWriter().Write(wp);
                    // Result keeps a running total across batches; for example, batches of 50 and
                    // 20 records leave 70.
                    Result.NumberOfRecords += result.Records.Count;
                    SendReplicationRequest();
                }
                else
                {
                    Trace(Verbose,
                        "M4755-02: CUBE replication PULL procedure completed.",
                        Result.ToDebugString());
                    QueueEvent(new CompleteEvent());
                }
            }
            catch (Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
            finally
            {
                // The buffer is disposed on success and on error alike.
                buffer.Dispose();
            }
        }

        /// <summary>
        /// Reads exactly count records, one after another, from the current position of the stream.
        /// </summary>
        private ReplicationReadResult DeserializeFromStream(Stream body,int count)
        {
            var result = new ReplicationReadResult();
            result.Records = new List<ReplicationRecord>();

            // The post-decrement runs the loop count times: with count 3, it tests 3, 2 and 1,
            // then stops at 0. A count of zero or less gives an empty list.
            while (0 < count--)
            {
                var record = Serializer.DeserializeFromStream
                    <ReplicationRecord>(body);
                result.Records.Add(record);
            }
            return result;
        }
    }
}
