/*
 * Writes a statistics summary as a version number, a fixed run of scalar fields, a variable-length
 * bucket count, and then each bucket's affinity and key count. Deserialize reads the same fields
 * in the same order. It rejects any other version number and any negative bucket count before
 * building the bucket array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network.Physical.Serialization;
using Serialization.S4450;

namespace BRIVOTEC.Consensus.Serialization
{
    public static class StatisticsSummarySerializer
    {
        /// <summary>
        /// Deserialize accepts only this exact value, so data written with any other version number
        /// is rejected with NotSupportedException.
        /// </summary>
        public const ushort CurrentVersion = 5215;

        public static void Serialize(Stream output, StatisticsSummary summary)
        {
            using (var writer = new NetworkFrameWriter(output, leaveOpen: true))
            {
                writer.Write(CurrentVersion);
                writer.Write(summary.ContingentName);
                writer.WriteTimestamp(summary.Timestamp);
                writer.WriteBuffer(summary.Address);
                writer.Write(summary.KeyIdentifier);
                writer.Write(summary.NetworkName);
                writer.Write(summary.TotalNumberOfKeys);
                writer.Write(summary.IntervalQuotient);
                writer.Write(summary.AffinityAverage);

                // The bucket count uses the variable-length integer form, read back by
                // ReadVarInt32.
                writer.WriteVarInt32(summary.Buckets.Length);

                foreach (var bucket in summary.Buckets)
                {
                    writer.Write(bucket.Affinity);
                    writer.Write(bucket.NumberOfKeys);
                }
            }
        }

        public static StatisticsSummary Deserialize(Stream input)
        {
            var rval = new StatisticsSummary();

            using (var reader = new NetworkFrameReader(input, leaveOpen: true))
            {
                var version = reader.ReadUInt16();

                // The version is compared before any other field is read, so an unsupported
                // version consumes only its two bytes.
                if (version != CurrentVersion) throw new NotSupportedException($"E4773-01: serialization version {version} was not supported.");

                rval.ContingentName = reader.ReadString();
                rval.Timestamp = reader.ReadTimestamp();
                rval.Address = reader.ReadBuffer();
                rval.KeyIdentifier = reader.ReadString();
                rval.NetworkName = reader.ReadString();
                rval.TotalNumberOfKeys = reader.ReadInt32();
                rval.IntervalQuotient = reader.ReadInt32();
                rval.AffinityAverage = reader.ReadDouble();

                var number = reader.ReadVarInt32();

                // A negative count is rejected rather than silently producing an empty bucket
                // list.
                if (number < 0) throw new InvalidDataException($"E4773-02: bucket count {number} was not valid.");

                var buckets = new List<StatisticsBucket>();

                for (var i = 0; i < number; ++i)
                {
                    var bucket = new StatisticsBucket();
                    // Each bucket is read as a double affinity followed by a 64-bit key count,
                    // matching the write order in Serialize.
                    bucket.Affinity = reader.ReadDouble();
                    bucket.NumberOfKeys = reader.ReadInt64();
                    buckets.Add(bucket);
                }

                rval.Buckets = buckets.ToArray();
            }

            return rval;
        }
    }
}
