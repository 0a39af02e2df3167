/*
 * Holds the children of a change or change-set in a list that is created only on the first Add, so
 * an empty collection holds no list and reports Count 0. Every mutating method calls
 * CheckCanModify first, so once Freeze sets IsFrozen, any further change throws; Freeze also
 * freezes each child change, making the whole subtree read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Changes
{
    class ChangeCollection : IEnumerable<Change>
    {
        List<Change> _changes;
        readonly static Change[] _emptyset = new Change[] { };

        public int Count { get { return _changes?.Count ?? 0; } }
        public bool IsFrozen { get; private set; }

        public void CheckCanModify()
        {
            if(IsFrozen)
            {
                throw new InvalidOperationException("E2882-03: change collection is frozen.");
            }
        }

        public void Add(Change c)
        {
            CheckCanModify();
            if(_changes == null)
            {
                _changes = new List<Change>();
            }
            _changes.Add(c);
        }

        public void Replace(Change newchild)
        {
            CheckCanModify();
            if(_changes != null)
            {
                // Removes every child with the same name, then appends, so the new child ends up
                // last rather than in the old position.
                _changes.RemoveAll(e => e.Name == newchild.Name);
            }
            Add(newchild);
        }

        public bool Remove(Change toremove)
        {
            var removed = false;
            // Checked before the lookup, so removing even an absent child throws on a frozen
            // collection.
            CheckCanModify();
            if(_changes != null)
            {
                removed = _changes.Remove(toremove);
            }
            return removed;
        }

        public void Freeze()
        {
            if(!IsFrozen) {
                // The flag is set once; repeat calls do nothing and do not revisit children.
                IsFrozen = true;
                if(_changes != null)
                {
                    foreach(var child in _changes)
                    {
                        child.Freeze();
                    }
                }
            }
        }

        public IEnumerator<Change> GetEnumerator()
        {
            if(_changes != null)
            {
                return _changes.GetEnumerator();
            }
            // Yields an empty enumeration when no list was ever created.
            return _emptyset.OfType<Change>().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            if(_changes != null)
            {
                return _changes.GetEnumerator();
            }
            return _emptyset.OfType<Change>().GetEnumerator();
        }
    }
}
