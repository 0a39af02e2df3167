/*
 * Keeps a collection of AttachParameters that drops duplicates but still enumerates in insertion
 * order. A HashSet decides whether an item is new, and a List holds the order. Add, AddRange and
 * Clear keep both in step, so Count can be read from the set.
 */
using Common.Data;
using DRATAVEL.Data;
using System.Collections;

namespace BRIVOTEC.Consensus.Data
{
    internal class AttachmentCollection : IEnumerable<AttachParameters>
    {
        private readonly HashSet<AttachParameters> _set = new HashSet<AttachParameters>();
        private readonly List<AttachParameters> _list = new List<AttachParameters>();

        public int Count => _set.Count;
        public AttachmentCollection()
        {
        }
        public AttachmentCollection(IEnumerable<AttachParameters> radicals)
        {
            AddRange(radicals);
        }
        public void Add(AttachParameters radical)
        {
            // An item that the set already holds is ignored, so adding A, B, A leaves the list as
            // A, B. Equality is whatever AttachParameters defines.
            if (_set.Add(radical))
            {
                _list.Add(radical);
            }
        }//Add
        public void AddRange(IEnumerable<AttachParameters> radicals)
        {
            // A null sequence is treated as empty instead of throwing.
            foreach (var radical in radicals ?? Array.Empty<AttachParameters>())
            {
                Add(radical);
            }
        }//AddRange
        public void Clear()
        {
            _list.Clear();
            _set.Clear();
        }//Clear

        public IEnumerator<AttachParameters> GetEnumerator()
        {
            return _list.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }
    }//class AttachmentCollection
}
