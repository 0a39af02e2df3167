/*
 * Process-wide map from a file path to the last-write time and digest recorded for it, which lets
 * a digest be reused while the file is unchanged. Both operations take the same lock, Update
 * overwrites any earlier entry for the path, and keys match only exactly as given.
 */
using System;
using System.Collections.Generic;

namespace DORLERIA.Local
{
    internal class LocalStateCache
    {
        public static LocalStateCache Instance { get; } = new LocalStateCache();

        private object _lockobj = new object();
        private Dictionary<string, LocalStateData> _digestmap = new Dictionary<string, LocalStateData>();

        public bool Lookup(string path, out LocalStateData lsd)
        {
            string k = path;

            lock (_lockobj)
            {
                return _digestmap.TryGetValue(k, out lsd);
            }
        }

        public void Update(string path, DateTime ct, byte[] digest)
        {
            lock(_lockobj)
            {
                _digestmap[path] = new LocalStateData() { ChangeTime = ct, Digest = digest };
            }
        }
    }

    internal class LocalStateData
    {
        public DateTime ChangeTime;
        public byte[] Digest;
    }
}
