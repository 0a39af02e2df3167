/*
 * Identifies a cycle by its ordered member addresses. They are joined into a colon-separated ID
 * string, and that string alone drives equality and hashing.
 */
using BRIVOTEC.Network;
using DRATAVEL.Data;
using BRIVOTEC.Consensus.Exceptions;
using Common;
using System.Linq;
using System.Collections.Generic;

namespace BRIVOTEC.Consensus.Data
{
    public class CycleIdentifier
    {
		public string ID { get; }
		public NetworkAddress[] Members { get; }

		public CycleIdentifier(IEnumerable<NetworkAddress> members)
        {
			Members = members.ToArray();
			// string.Join uses each address's ToString, and order matters: the same members in
			// another order produce a different ID.
			ID = string.Join(":", Members.Select(c => c));
		}

		public override string ToString()
		{
			return $"C({Members.Select(m => m.ToPrintableString()).ToSeparatorList()})";
		}

		public override int GetHashCode()
		{
			return ID.GetHashCode();
		}

		public bool Equals(CycleIdentifier other)
        {
			// Routes through the object overload, so a null argument returns false.
			return Equals((object)other);
        }

		public override bool Equals(object obj)
		{
            return obj is CycleIdentifier c && ID.Equals(c.ID, System.StringComparison.InvariantCulture);
        }
	}
}
