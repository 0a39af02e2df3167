/*
 * One row for each contingent member in the ContingentNodes table.
 */
using Common;
using System;

namespace BRIVOTEC.MIF.Data.Consensus
{
    public class ConsensusRouteMI
    {
        public string? Address;

        public string? NetworkName;

        /// <summary>
        /// Version and NumberOfKeys stay 0 when the routing table has no route to the member.
        /// </summary>
        public long Version;

        public long NumberOfKeys;

        public bool IsLocal;

        public bool IsMember;

        public bool IsServiceAssigned;

        public bool IsStatusPending;

        public bool IsSynchronized;

        public string? Synchronization;
    }
}
