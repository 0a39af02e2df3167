/*
 * Keeps a fixed, duplicate-free array of types in first-seen order, backed by a hash set for
 * membership tests. Subclasses can filter which types are kept by overriding OnAddType, which runs
 * once per distinct type during construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public class TypeCollection : IEnumerable<Type>
    {
        protected readonly Type[] _typelist;
        private readonly HashSet<Type> _typeset;

        public IEnumerable<Type> Types { get { return _typelist; } }
        public int Count { get { return _typelist.Length; } }

        public TypeCollection(IEnumerable<Type> types)
        {
            _typeset = new HashSet<Type>();
            var list = new List<Type>();
            foreach (var type in types)
            {
                // The set drops repeats before the hook runs, so for (A, B, A) OnAddType is called
                // for A and B only and the list keeps A then B.
                if (_typeset.Add(type) && OnAddType(type))
                {
                    list.Add(type);
                } // if ...
            } // foreach ...

            _typelist = list.ToArray();
        } // constructor

        /// <summary>
        /// The cast makes this call the IEnumerable overload instead of calling itself again.
        /// </summary>
        public TypeCollection(params Type[] types)
            : this((IEnumerable<Type>)types)
        {
        } // constructor

        public override string ToString()
        {
            // GetHashCode is not overridden here, so the text reflects object identity rather than
            // the types held.
            return "TypeCollection(" + GetHashCode().ToString() + ")";
        } // method ToString

        public bool Contains(Type type)
        {
            return _typeset.Contains(type);
        } // method Contains

        /// <summary>
        /// Runs from the base constructor, before a derived constructor body has assigned that
        /// subclass's own fields.
        /// </summary>
        protected virtual bool OnAddType(Type type)
        {
            return true;
        } // method OnAddType

        public IEnumerator<Type> GetEnumerator()
        {
            return _typelist.AsEnumerable().GetEnumerator();
        } // method GetEnumerator

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _typelist.GetEnumerator();
        } // method GetEnumerator
    } // class TypeCollection
} // namespace Common
