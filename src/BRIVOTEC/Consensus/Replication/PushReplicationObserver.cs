/*
 * Pushes locally held anchor replication records for one consensus key to a secondary node, one
 * record per round trip. Entering the working state starts Continue, which sends a chunk while the
 * pushed-up-to timestamp is older than the source's last-modified value. Each response re-enters
 * Continue, so the exchange loops until the window is empty. Each request body carries the
 * serialized parameters and then the records; the receiving ReplicationService treats it as a push
 * because Action is 1. Failures are queued as ErrorEvent and the end of the push as CompleteEvent.
 */
using System;
using System.IO;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Consensus.Messages;
using DRATAVEL.Replication;
using DRATAVEL.Data;

using Common;

namespace BRIVOTEC.Consensus.Replication
{
    internal class PushReplicationObserver : ConsensusReplicationObserver
    {
        private NetworkAddress Secondary { get; }
        protected override string KindName => "MasterPush";

        private DateTime LastModifiedSecondary { get; }
        /// <summary>
        /// Exclusive lower bound of the next read; it starts at the secondary's reported value and
        /// moves to the last pushed record's timestamp after each chunk.
        /// </summary>
        private DateTime LastModified { get; set; }
        private DateTime LastModifiedSource => Context.LMA;

        public PushReplicationObserver(
            IReplicationContext context,
            NetworkAddress secondary,
            DateTime lms) : base(context)
        {
            Secondary = secondary;
            LastModifiedSecondary = lms;
            LastModified = lms;
        }

        protected override void OnEnterWorking() => Continue();

        private void Continue()
        {
            try
            {
                // Example: LastModified T5 and LMA T9 sends a chunk; once LastModified reaches T9
                // the comparison fails and the push completes.
                if (LastModified < LastModifiedSource)
                {
                    SendChunk();
                }
                else
                {
                    SetComplete();
                }
            }
            catch (Exception e)
            {
                QueueEvent(new ErrorEvent(e));
            }
        }

        /// <summary>
        /// Runs as async void, so nothing awaits it; each failure must be caught here and queued as
        /// an ErrorEvent.
        /// </summary>
        private async void SendChunk()
        {
            var key = Context.MasterList.ConsensusKey.Bytes;

            try
            {
                var request = ReplicationService.CreateReplicationRequest(
                    Context.LocalAddress, Secondary);

                var cp = new ConsensusReplicationParameters
                {
                    Action = 1,
                    ConsensusKey = key,
                    RTSAfter = LastModified, /* exclusive */
                    RTSBefore = Context.LMA, /* upper bounds */
                    RID = LastRID,
                };

                Trace(Verbose,
                    $"M4757-02: CUBE replication PUSH observer after {LastModified.ToString("O")} request ...",
                    cp.ToDebugString());

                // MaxCount 1 limits each round trip to a single record, read from the same window
                // as the parameters sent to the secondary.
                var ip = new ReplicationReadParameters
                {
                    EntityKind = ReplicationEntityKind.Anchor,
                    EntityKey = key,
                    RTSAfter = cp.RTSAfter, /* exclusive */
                    RTSBefore = cp.RTSBefore, /* upper bounds */
                    RID = LastRID,
                    MaxCount = 1
                };
                var rr = Context.Replication.GetReplicationReader()
                    .ReplicationRead(ip);

                // An empty window ends the push as complete rather than as an error, even though
                // LastModified is still older than the source.
                if ((rr.Records?.Count ?? 0) == 0)
                {
                    Warning(true, "M4757-17: CUBE replication PUSH found no record(s).");
                    SetComplete();
                    return;
                }

                cp.NumberOfRecords = rr.Records.Count;

                Trace(Verbose,
                    $"M4757-05: CUBE replication PUSH {key.To7String()} <---- ({Secondary}, {rr.Records.Count})",
                    ip.ToDebugString(), rr.ToDebugString());

                using (var buffer = new MemoryStream())
                {
                    // Parameters go first and records follow; the receiver reads them in this
                    // order and keeps taking records until the stream ends.
                    ReplicationFrameSerializer.SerializeParameters(cp, buffer);
                    ReplicationService.SerializeToStream(buffer, rr);
                    buffer.Position = 0;
                    await buffer.CopyToAsync(request.Body);
                }

                // The trailer must move strictly past the old bound; otherwise the next Continue
                // would ask for the same window again and the loop would never finish.
                if (rr.Trailer.LastRTS <= LastModified)
                {
                    throw new ApplicationException(
                        $"E4757-16: replication sequence error.");
                }
                LastModified = rr.Trailer.LastRTS;
                LastRID = rr.RID;

                SendRequest(request);

                await request.Body.FlushAsync();
            }
            catch (Exception e)
            {
                Warning(true, $"W5205-15: replication PUSH error: {e.Message}",
                    e);
                QueueEvent(new ErrorEvent(e));
            }
        }

        // act as master receiving
        protected override void OnReceiveResponse(RelayMessage response)
        {
            var cr = ReplicationFrameSerializer.DeserializeResult(response.Body);

            Trace(Verbose,
                $"M4757-19: CUBE replication PUSH key {Context.MasterList.ConsensusKey.To7String()} ----> ({Secondary}, {cr.NumberOfRecords})",
                cr.ToDebugString());

            Check(ResponseStatus.Success == cr.Status);
            Continue();
        }

        private void SetComplete()
        {
            Trace(Verbose,
                "M4755-11: CUBE replication PUSH procedure completed.",
                Result.ToDebugString());
            QueueEvent(new CompleteEvent());
        }
    }
}
