/*
 * Keeps one node's master lists for a single consensus key, ordered by sequence number. Stored
 * lists are loaded from the node's database the first time Read, Insert or LastML needs them.
 * During that load the database calls back into Insert while _isloading is set. Each insert of a
 * new sequence replaces the cached IsComplete and LastML so they are recomputed on next access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Consensus.Data;
using DRATAVEL.Data;
using Common;

namespace BRIVOTEC.Consensus.Repository
{
    public class MasterListJournal
    {
        private readonly SortedList<long, MasterList> _lists;
        private readonly Lazy<bool> _wasloaded;

        /// <summary>
        /// These are replaced with fresh Lazy instances rather than reset, because a Lazy cannot be
        /// re-evaluated once its value exists.
        /// </summary>
        private Lazy<bool> _iscomplete;
        private Lazy<MasterList> _lastml;
        private bool _isloading;

        /// <summary>
        /// Attachments and Count read _lists without triggering the load, so before it they reflect
        /// only explicitly inserted lists.
        /// </summary>
        public IEnumerable<AttachParameters> Attachments => _lists.Values.SelectMany(l => l.Attachments);

        public int Count => _lists.Count;

        public DistributedStateRepository DSR { get; }

        public bool IsComplete => _iscomplete.Value;

        public ConsensusKey Key { get; }

        public MasterList LastML => _lastml.Value;

        public bool WasLoaded => _wasloaded.Value;

        public MasterListJournal(DistributedStateRepository dsr, ConsensusKey key)
        {
            DSR = dsr ?? throw new ArgumentNullException();
            Key = key ?? throw new ArgumentNullException();

            _lists = new SortedList<long, MasterList>();
            _wasloaded = new Lazy<bool>(() => ValidateLoaded(dsr));
            // LastML is cached by Lazy and reset by every insert that adds a list.
            _lastml = new Lazy<MasterList>(ValidateLastML);

            InvalidateIsComplete();
        }

        public override string ToString()
        {
            return $"MLJ({DSR.Node.Address.NetworkName},{Key.To7String()})";
        }

        protected void Trace(bool condition, LogSeverity severity,
            string message, params object[] data)
        {
            if (condition)
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        private bool ValidateLoaded(DistributedStateRepository dsr)
        {
            var node = dsr.Node;

            try
            {
                // Insert, called back during the load, must skip EnsureLoaded: reading WasLoaded
                // again while its Lazy is still initializing would make Lazy throw
                // InvalidOperationException.
                _isloading = true;
                node.Database.LoadMasterList(node.Address, Key, ml => Insert(ml));
            }
            finally
            {
                _isloading = false;
            }

            return true;
        }

        private MasterList ValidateLastML()
        {
            EnsureLoaded();

            // SortedList keeps keys ascending, so this is the list with the highest sequence, or
            // null when the journal is empty.
            return _lists.Values.LastOrDefault();
        }

        public bool Insert(MasterList ml)
        {
            var rval = false;

            if (!_isloading) EnsureLoaded();

            // A list whose sequence is already present is ignored and Insert returns false, so the
            // first list stored for a sequence wins.
            if (!_lists.ContainsKey(ml.Sequence))
            {
                _lists.Add(ml.Sequence, ml);
                InvalidateIsComplete();
                _lastml = new Lazy<MasterList>(ValidateLastML);
                rval = true;
            }

            return rval;
        }

        public IEnumerable<MasterList> Read()
        {
            EnsureLoaded();

            // This is SortedList's live Values view, so later inserts appear through the returned
            // sequence.
            return _lists.Values;
        }

        private void EnsureLoaded()
        {
            // Reading WasLoaded runs the one-time database load.
            var devnull = WasLoaded;
        }

        private void InvalidateIsComplete()
        {
            _iscomplete = new Lazy<bool>(ValidateIsComplete);
        }

        private bool ValidateIsComplete()
        {
            var rval = false;

            if (0 < _lists.Count)
            {
                var s = _lists.First().Key;
                var e = _lists.Last().Key;

                // Complete means the sequences run 1 to N without gaps. For keys {1,2,3}, 3-1+1
                // equals the count of 3, giving true; for {1,3}, 3 does not equal 2; for {2,3},
                // the start is not 1; an empty journal is false.
                rval = 1L == s && e - s + 1L == _lists.Count;
            }

            return rval;
        }
    }
}
