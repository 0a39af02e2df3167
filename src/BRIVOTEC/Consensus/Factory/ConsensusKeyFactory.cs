/*
 * Hands out ConsensusKey instances from a process-wide cache keyed by byte content. Each factory
 * method ends in GetEntry, so equal bytes always yield the same shared instance, and entries are
 * never removed. Text keys are turned into bytes with ToSHA256 and also remember their source
 * text. A lock around the dictionary makes lookup and insert one step across threads.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using Common;

namespace BRIVOTEC.Consensus.Factory;

public static class ConsensusKeyFactory
{
    //---------- Private ----------//

    private static Dictionary<byte[], CachedConsensusKey> _keys = new Dictionary<byte[], CachedConsensusKey>(new ByteArrayComparer());

    [ObjectDebugCompact]
    private class CachedConsensusKey : ConsensusKey
    {
        /// <summary>
        /// Set only through WithSource. Keys created from raw bytes or random bytes leave it null
        /// unless the same bytes were earlier cached from text.
        /// </summary>
        private string _skey;
        private byte[] _bytes;

        public override byte[] Bytes
        {
            get { return _bytes; }
        }

        public override string SKey
        {
            get { return _skey; }
        }

        public CachedConsensusKey(byte[] bytes)
        {
            // The caller's array is stored as is and also serves as the dictionary key, so it must
            // not be changed afterwards.
            _bytes = bytes;
        }

        public CachedConsensusKey WithSource(string argument)
        {
            _skey = argument;
            return this;
        }
    }

    public static ConsensusKey FromNetworkAddress(NetworkAddress address)
    {
        return FromBytes(address.BAddress);
    }
    
    public static ConsensusKey FromText(string digestedtext)
    {
        // The entry is shared, so WithSource overwrites the source text on every holder of the key
        // that has the same bytes.
        return GetEntry(digestedtext.ToSHA256()).WithSource(digestedtext);
    }

    public static ConsensusKey FromBytes(byte[] bytes)
    {
        return GetEntry(bytes);
    }

    public static ConsensusKey CreateRandom()
    {
        byte[] buffer = new byte[32];
        // 32 random bytes from a cryptographic generator. These go through the same cache as any
        // other key.
        RandomNumberGenerator.Create().GetBytes(buffer);
        return FromBytes(buffer);
    }

    private static CachedConsensusKey GetEntry(byte[] key)
    {
        CachedConsensusKey entry = null;

        // Lookup and insertion happen under one lock, so two threads asking for the same new bytes
        // cannot both add an entry. ByteArrayComparer makes matching go by content rather than by
        // array reference.
        lock (_keys)
        {
            if (!_keys.TryGetValue(key, out entry))
            {
                entry = new CachedConsensusKey(key);
                _keys.Add(key, entry);
            }
        }
        return entry;
    }
}
