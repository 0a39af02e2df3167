/*
 * Holds one key object per key ID, with IDs compared through ByteArrayComparer. When an ID is
 * already present, Add merges the new object into the stored one and returns that stored instance,
 * so callers should keep using the returned object.
 */
using Common;
using System.Collections.Generic;

namespace Security.KeyStores
{
    internal class KeyCollection
    {
        readonly Dictionary<byte[], KeyObject> _keys;

        public IEnumerable<KeyObject> Keys { get { return _keys.Values; } }

        public KeyCollection()
        {
            _keys = new Dictionary<byte[], KeyObject>(new ByteArrayComparer());
        }

        public KeyObject Add(KeyObject seo)
        {
            KeyObject result;
            byte[] keyid = seo.KeyID;

            if (!_keys.TryGetValue(keyid, out result))
                _keys.Add(keyid, result = seo);
            else
                result.Merge(seo);

            return result;
        }

        public void Remove(KeyObject seo)
        {
            byte[] keyid = seo.KeyID;
            // Removes whatever is stored under this ID, which may be a different instance from
            // seo.
            _keys.Remove(keyid);
        }

        public bool TryGetValue(byte[] keyid, out KeyObject seo)
        {
            return _keys.TryGetValue(keyid, out seo);
        }
    }
}
