/*
 * Represents a sequenced list of member addresses for one consensus key. It can carry attachments
 * and a link to the list it replaced. Both public constructors go through the private one, which
 * sets the key, members, timestamp and attachments. Each then sets the sequence, either directly
 * or by chaining from an existing list.
 */
using BRIVOTEC.Network;
using DRATAVEL.Data;
using DRATAVEL.Security;
using System;
using System.Linq;

namespace BRIVOTEC.Consensus.Data
{
    public class MasterList
	{
		public AttachParameters[] Attachments { get; }
		public ConsensusKey ConsensusKey { get; }
		public NetworkAddress[] Members { get; }
		public MasterList Previous { get; }
		public long Sequence { get; }
		public DateTime Timestamp { get; }

		private MasterList(ConsensusKey key, NetworkAddress[] members, DateTime ts, AttachParameters[] attachments)
		{
			Members = members;
			// A null key throws ArgumentNullException. Null attachments become an empty array, so
			// Attachments is never null.
			ConsensusKey = key ?? throw new ArgumentNullException();
			Attachments = attachments ?? Array.Empty<AttachParameters>();
			Timestamp = ts;
		}

		public MasterList(ConsensusKey key, NetworkAddress[] members, long sequence, DateTime ts, AttachParameters[] attachments = null): this(key, members, ts, attachments)
		{
			// This form leaves Previous null.
			Sequence = sequence;
		}

		public MasterList(ConsensusKey key, NetworkAddress[] members, MasterList existing, DateTime ts, AttachParameters[] attachments = null) : this(key, members, ts, attachments)
		{
			// Chaining sets the sequence one past the existing list, or 1 when there is none; an
			// existing sequence of 7 gives 8.
			Sequence = (existing?.Sequence ?? 0) + 1;
			Previous = existing;
		}

		public override string ToString()
		{
			return $"ML({Sequence.ToString().PadLeft(3)}; {string.Join<object>(", ", Members.Select(m => m.NetworkName).Cast<object>())}, {Attachments?.Length})";
		}

		public int IndexOf(NetworkAddress address)
		{
			int index = -1;
			for (int kk = 0; kk < Members.Length; kk++)
            {
				// Addresses are compared with the argument's Equals and the first match wins; -1
				// means the address is not a member.
				if (address.Equals(Members[kk]))
                {
					index = kk;
					break;
                }
            }

			return index;
		}

		public bool AreMembersEqual(NetworkAddress[] members)
		{
			bool eq = true;

			// The check is positional: the same addresses in a different order count as unequal.
			if (Members.Length == members.Length)
			{
				for (int ii = 0; ii < Members.Length; ii++)
					if (!Members[ii].Equals(members[ii]))
					{
						eq = false;
						break;
					}
			}
			else
				eq = false;

			return eq;
		}
	}
}
