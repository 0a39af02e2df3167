namespace Common.Collections
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Class implements a collection of items similar to '<see cref="System.Collections.Generic.HashSet{T}"/>' but
    /// maintains the order of the types based on the order of addition. In addition to standard operations, this
    /// class offers the <see cref="RemoveFirst"/> and <see cref="RemoveWhere"/> operations.
    /// </summary>
    /// <typeparam name="T">Arbitrary type used in a <see cref="OrderedSet{T}"/>.</typeparam>
    public class OrderedSet<T> : IEnumerable<T>
    {
        /// <summary>
        /// The base list.
        /// </summary>
        private readonly List<T> _list;
        /// <summary>
        /// The base set.
        /// </summary>
        private readonly HashSet<T> _set;

        /// <summary>
        /// Gets the number of items in the list.
        /// </summary>
        /// <value>The number of items in the list.</value>
        public int Count
        {
            get { return _list.Count; }
        }

        /// <summary>
        /// Indexes the specified index to retrieve an item..
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>where the value is found.</returns>
        public T this[int index]
        {
            get
            {
                // Throws ArgumentOutOfRangeException outside 0 to Count-1, because index order is
                // insertion order.
                return _list[index];
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OrderedSet{T}"/> class.
        /// </summary>
        /// <param name="comparer">The comparer.</param>
        public OrderedSet(IEqualityComparer<T> comparer)
        {
            _list = new List<T>();
            // The comparer governs membership only. The list keeps the insertion order that
            // enumeration and the indexer use.
            _set = new HashSet<T>(comparer);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OrderedSet{T}"/> class.
        /// </summary>
        public OrderedSet()
        {
            _list = new List<T>();
            _set = new HashSet<T>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OrderedSet{T}"/> class.
        /// </summary>
        /// <param name="arguments">The arguments.</param>
        public OrderedSet(IEnumerable<T> arguments)
            : this()
        {
            // A duplicate in arguments keeps only its first position.
            AddRange(arguments);
        }

        /// <summary>
        /// Adds the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns><b>true</b> whether the value was added.</returns>
        public bool Add(T item)
        {
            bool result = false;
            // The set decides whether the item is new. The list grows only on a real insertion, so
            // both always hold the same items.
            if (_set.Add(item))
            {
                _list.Add(item);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Adds the range.
        /// </summary>
        /// <param name="items">The items.</param>
        public void AddRange(IEnumerable<T> items)
        {
            // A null sequence is ignored rather than rejected.
            if (items != null)
            {
                foreach (T item in items)
                    Add(item);
            }
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            _list.Clear();
            _set.Clear();
        }

        /// <summary>
        /// Determines whether the specified item contains item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>
        ///   <c>true</c> if the specified item contains item; otherwise, <c>false</c>.
        /// </returns>
        public bool Contains(T item)
        {
            // A hash lookup, so it costs O(1) instead of the list scan that IndexOf costs.
            return _set.Contains(item);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.Generic.IEnumerator`1" /> that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<T> GetEnumerator()
        {
            // Changing the set while enumerating throws, because this is the list's own
            // enumerator.
            return _list.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator" /> object that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        /// <summary>
        /// Removes the item from the set.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>
        /// <b>true</b> If the collection contained the value andh s been removed.
        /// </returns>
        public bool Remove(T item)
        {
            bool result = false;
            // The set is checked first, so the O(n) list removal only runs when the item is
            // present.
            if (_set.Remove(item))
            {
                _list.RemoveAt(IndexOf(item));
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Removes first.
        /// </summary>
        /// <returns>The first item on what is removed, if anything at all. <b>Null</b> 
        /// indicates that the set was empty.</returns>
        public T RemoveFirst()
        {
            // On an empty set this returns default(T), which cannot be told apart from a stored
            // default value.
            T result = _list.FirstOrDefault();
            if (_list.Count > 0)
            {
                _list.RemoveAt(0);
                _set.Remove(result);
                return result;
            }
            else
                return default(T);
        }

        /// <summary>
        /// Removes the values specified by the given predicate.
        /// </summary>
        /// <param name="condition">The condition.</param>
        /// <returns>The number of items removed.</returns>
        public int RemoveWhere(System.Func<T, bool> condition)
        {
            // Matches are gathered first, because removing items from _list inside its own foreach
            // would throw.
            HashSet<T> killed = new HashSet<T>();
            foreach (T item in _list)
            {
                if (condition(item))
                    killed.Add(item);
            }
            foreach (T item in killed)
                Remove(item);
            // The count is of distinct items removed.
            return killed.Count;
        }
        /// <summary>
        /// Indexes the of the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The index returned by the <see cref="List{T}"/> for the given value.</returns>
        public int IndexOf(T item)
        {
            return _list.FindIndex(x => _set.Comparer.Equals(x, item));
        }
    }
}
