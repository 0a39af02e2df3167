/*
 * Sends an outgoing message body over a logical channel in frames. Each frame is bounded by
 * FrameLengthLimit and by the receiver's advertised buffer credit. When the body signals data, the
 * context is notified; the context then calls ReadData to fill a frame, and each ReadAck replaces
 * the credit.
 */
using Common.Buffering;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Network.Sockets.Abstract;
using System;

namespace BRIVOTEC.Network.Sockets
{
    internal class OutgoingLogicalChannel : LogicalChannel
    {
        public IMessageSendContext SendContext { get; private set; }

        public bool IsDataPending => ReadIsDataPending();

        public bool IsDataAvailableHandlerRegistered { get; private set; }

        /// <summary>
        /// Caps each frame and also seeds the initial credit, because the constructor copies it
        /// into BufferAvailable before any ack arrives.
        /// </summary>
        public int FrameLengthLimit = 4096;

        public OutgoingLogicalChannel(IChannelContext context, ushort scn, ushort rcn, IMessageSendContext sc) : base(context,
            scn, rcn, true)
        {
            SendContext = sc;
            BufferAvailable = FrameLengthLimit;
            SendContext.Message.Body.OnDataAvailable += RelayStreamDataReady;
        }

        public bool ReadIsDataPending()
        {
            return 0 < SendContext.Message.Body.DataAvailable;
        }

        public void ReadAck(DataAck ack)
        {
            // Replaces the credit instead of adding to it, so the ack carries the receiver's
            // current free space.
            BufferAvailable = ack.BufferAvailable;
        }

        /// <summary>
        /// Payload size is min(credit, limit); zero credit throws. Example: credit 10000 reads at
        /// most 4096 bytes, and a 3000-byte read leaves 7000 until the next ack. Final is set when
        /// the body is complete, again only if this frame carries data. Returns true when any flag
        /// is set, meaning the frame is worth sending.
        /// </summary>
        public bool ReadData(FrameHeader frame)
        {
            var ra = Math.Min(BufferAvailable, FrameLengthLimit);
            if (ra == 0) throw new BufferUnavailableException("E3969-09: buffer unavailable.");
            var ss = SendContext.Message.Body;
            if (0 < ss.DataAvailable)
            {
                var da = BufferPool.Instance.Allocate(ra, "U4045-07");
                var wl = ss.NetworkRead(da, 0, da.Length);
                if (0 < wl)
                {
                    frame.Flags |= FrameFlags.Data;
                    frame.BufferToRelease = da;
                    frame.DataOffset = 0;
                    frame.DataLength = wl;
                    frame.Data = da;
                    BufferAvailable -= wl;
                }
            }

            if (ss.IsTransmissionCompleted)
            {
                if (!IsFinal || frame.DataLength != 0)
                {
                    frame.Flags |= FrameFlags.Final;
                    IsFinal = true;
                }
            }

            return (uint)frame.Flags != 0;
        }

        private void RelayStreamDataReady(object sender, EventArgs e)
        {
            Context.OnDataAvailable(this);
        }
    }
}
