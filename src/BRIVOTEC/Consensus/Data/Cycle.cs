/*
 * Holds a set of candidates sorted by ordering key and resolves neighbours around that ring. An
 * address-to-index map and a cycle identifier are built lazily from the sorted array. GetCandidate
 * walks a signed offset from a member's index and wraps around the end.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Exceptions;
using BRIVOTEC.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BRIVOTEC.Consensus.Data
{
    class Cycle : ICycle
	{
		private readonly Lazy<IReadOnlyDictionary<NetworkAddress,int>> _candidatemap;
		private readonly Lazy<CycleIdentifier> _cycleid;

		public CycleIdentifier ID => _cycleid.Value;
		public Candidate[] Candidates { get; }
		public int Length => Map.Count;
		protected IReadOnlyDictionary<NetworkAddress, int> Map => _candidatemap.Value;
		public NetworkAddress[] Members => Map.Keys.ToArray();

		public Cycle(IEnumerable<Candidate> candidates)
		{
			// Sorting here makes both the map indices and the identifier independent of the order
			// in which candidates were supplied.
			Candidates = candidates.OrderBy(c => c.OrderingKey).ToArray();
			_candidatemap = new Lazy<IReadOnlyDictionary<NetworkAddress, int>>(ValidateCandidateMap);
			_cycleid = new Lazy<CycleIdentifier>(ValidateCycleIdentifier);
		}

		public override string ToString()
		{
			return string.Join<object>(", ", Candidates.Cast<object>());
		}

		private Dictionary<NetworkAddress, int> ValidateCandidateMap()
		{
			var map = new Dictionary<NetworkAddress, int>();
			// Dictionary.Add throws on a repeated address. A cycle with duplicate addresses
			// therefore fails the first time Map, Length, Members, Contains or GetCandidate is
			// used.
			for (int ii = 0; ii < Candidates.Length; ii++) 
				map.Add(Candidates[ii].Address, ii);

			return map;
		}

		private CycleIdentifier ValidateCycleIdentifier()
		{
			return new CycleIdentifier(Candidates.Select(c => c.Address));
		}

		public bool Contains(NetworkAddress address)
        {
			return Map.ContainsKey(address);
		}

		public Candidate GetCandidate(NetworkAddress self, int position)
		{
			// An empty cycle also throws here, so ModAdd never receives a modulus of zero.
			if (!Map.TryGetValue(self, out var index)) 
				throw new AddressNotInCycleException("E3939-03: address not in cycle.");
			return Candidates[ModAdd(index, position, Map.Count)];
		}

		/// <summary>
		/// Adding n first keeps the sum non-negative for offsets down to -n. With n = 5, index 0
		/// and position -1 give (0 - 1 + 5) % 5 = 4, the last candidate. Index 4 and position 7
		/// give 16 % 5 = 1.
		/// </summary>
		private int ModAdd(int a, int b, int n)
		{
			return (a + b + n) % n;
		}
	}
}
