/*
 * Frames replication parameters and replication results for the wire. Each frame starts with a
 * format byte, 1 for parameters and 129 for results, which the matching reader checks before
 * reading the remaining fields in write order. The writers build the frame in a MemoryStream and
 * then copy it to the target stream, while the readers read straight from the given stream and
 * leave it open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Physical.Serialization;

namespace BRIVOTEC.Consensus.Serialization
{
    class ReplicationFrameSerializer
    {
        public static void SerializeParameters(ConsensusReplicationParameters p, Stream s)
        {
            using (var buffer = new MemoryStream())
            using (var writer = new NetworkFrameWriter(buffer, true))
            {
                // Format byte 1 identifies a parameters frame; DeserializeParameters rejects any
                // other value.
                writer.Write((byte)1);
                writer.Write((byte)p.Action);
                // The consensus key is written as a buffer, and DeserializeParameters reads it
                // back with ReadBuffer.
                writer.WriteBuffer(p.ConsensusKey);
                writer.WriteTimestamp(p.RTSAfter);
                writer.WriteTimestamp(p.RTSBefore);
                writer.Write(p.RID);
                writer.Write(p.NumberOfRecords);

                buffer.Position = 0;

                buffer.Position = 0;
                // Copying from position zero sends the whole frame, starting at the format byte,
                // to the target stream.
                buffer.CopyTo(s);
            }
        }

        public static ConsensusReplicationParameters DeserializeParameters(Stream s)
        {
            var p = new ConsensusReplicationParameters();

            using (var reader = new NetworkFrameReader(s, true))
            {
                var vn = reader.ReadByte();

                // A wrong leading byte, such as a result frame's 129, throws before any other
                // field is read.
                if (1 != vn) throw new ApplicationException("E4755-03: CUBE replication frame format unsupported.");

                p.Action = reader.ReadByte();
                p.ConsensusKey = reader.ReadBuffer();
                p.RTSAfter = reader.ReadTimestamp();
                p.RTSBefore = reader.ReadTimestamp();
                p.RID = reader.ReadInt32();
                p.NumberOfRecords = reader.ReadInt32();
            }

            return p;
        }


        public static void SerializeResult(ConsensusReplicationResult r, Stream s)
        {
            using (var buffer = new MemoryStream())
            using (var writer = new NetworkFrameWriter(buffer, true))
            {
                // Format byte 129 identifies a result frame, so it cannot be mistaken for a
                // parameters frame starting with 1.
                writer.Write((byte)129);
                writer.Write((byte)r.Status);

                writer.Write(r.RID);
                writer.Write(r.NumberOfRecords);

                buffer.Position = 0;

                buffer.Position = 0;
                buffer.CopyTo(s);
            }
        }

        public static ConsensusReplicationResult DeserializeResult(Stream s)
        {
            var r = new ConsensusReplicationResult();

            using (var reader = new NetworkFrameReader(s, true))
            {
                var vn = reader.ReadByte();

                if (129 != vn) throw new ApplicationException("E4759-07: CUBE replication frame format unsupported.");

                // Status is read back from the single byte written for it in SerializeResult.
                r.Status = reader.ReadByte();

                r.RID = reader.ReadInt32();
                r.NumberOfRecords = reader.ReadInt32();
            }

            return r;
        }
    }
}
