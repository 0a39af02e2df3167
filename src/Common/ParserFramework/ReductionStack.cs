using System.Collections;
using System.Collections.Generic;

namespace Common.ParserFramework
{
    /// <summary>
    /// The stack of a shift-reduce parser. Each entry is shifted on at the right, and the rules of
    /// the rule set on top (<see cref="Top"/>) then replace runs of entries at the right by what
    /// they reduce to. Enumeration runs from the bottom to the top.
    /// </summary>
    /// <remarks>
    /// An index of zero or more counts from the bottom, a negative one from the top: -1 is the
    /// topmost entry.
    /// </remarks>
    public abstract class ReductionStack : IEnumerable<object>
    {
        private readonly List<object> _entries = new List<object>();
        private readonly Stack<ReductionRuleCollection> _rules = new Stack<ReductionRuleCollection>();
        private bool _reducing;

        protected ReductionStack(ReductionRuleCollection rules)
        {
            _rules.Push(rules);
        }

        public int Count => _entries.Count;

        /// <summary>
        /// The rule set in use: the one pushed last, or null once every set is popped.
        /// </summary>
        public ReductionRuleCollection Top => _rules.Count > 0 ? _rules.Peek() : null;

        public void PushRules(ReductionRuleCollection rules)
        {
            _rules.Push(rules);
        }

        public void PopRules()
        {
            _rules.Pop();
        }

        /// <summary>
        /// Pushes the entry and reduces given the lookahead: the rules of the top set are tried in
        /// their order, after each reduction again from the first, until none reduces or a rule
        /// ends the reduction (<see cref="EndReduce"/>).
        /// </summary>
        public void Shift(object entry, object la)
        {
            _entries.Add(entry);
            _reducing = true;

            while (_reducing && Top != null)
            {
                bool reduced = false;

                foreach (ReductionRule rule in Top.Select(this, la))
                {
                    reduced = rule.Apply(this, la);
                    if (reduced || !_reducing)
                        break;
                }

                if (!reduced)
                    break;
            }
        }

        /// <summary>
        /// Ends the reduction for the current lookahead once the running rule returns; the rules
        /// are tried again after the next shift. With <paramref name="emit"/> the entries are
        /// handed on as well (<see cref="Emit"/>).
        /// </summary>
        public void EndReduce(bool emit)
        {
            _reducing = false;

            if (emit)
                Emit();
        }

        /// <summary>
        /// Hands the entries on, in their order, and leaves the stack empty.
        /// </summary>
        public abstract void Emit();

        /// <summary>
        /// Whether the entries on top match the pattern, its last predicate the topmost entry.
        /// </summary>
        public bool MatchRight(params Predicate[] pattern)
        {
            int offset = Count - pattern.Length;
            if (offset < 0)
                return false;

            for (int i = 0; i < pattern.Length; i++)
                if (!pattern[i](_entries[offset + i]))
                    return false;

            return true;
        }

        public bool Match<T>(int index)
        {
            return TryGet(index, out T _);
        }

        public T Get<T>(int index)
        {
            return (T)_entries[Position(index)];
        }

        /// <summary>
        /// Gets the entry at the index if there is one of type <typeparamref name="T"/>.
        /// </summary>
        public bool TryGet<T>(int index, out T item)
        {
            int position = Position(index);

            if (position >= 0 && position < Count && _entries[position] is T entry)
            {
                item = entry;
                return true;
            }

            item = default;
            return false;
        }

        /// <summary>
        /// The entries from <paramref name="start"/> up to, not including, <paramref name="end"/>;
        /// an end of zero or less counts from the top, so 0 ends past the topmost entry.
        /// </summary>
        public IEnumerable<object> GetRange(int start, int end)
        {
            int from = Position(start);
            int to = end <= 0 ? Count + end : end;

            return _entries.GetRange(from, to - from);
        }

        /// <summary>
        /// Replaces the <paramref name="count"/> topmost entries by one.
        /// </summary>
        public void Replace(int count, object item)
        {
            PopRight(count);
            _entries.Add(item);
        }

        /// <summary>
        /// Removes the <paramref name="count"/> topmost entries.
        /// </summary>
        public void PopRight(int count)
        {
            _entries.RemoveRange(Count - count, count);
        }

        public IEnumerator<object> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private int Position(int index)
        {
            return index < 0 ? Count + index : index;
        }
    }
}
