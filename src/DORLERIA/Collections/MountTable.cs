/*
 * An in-memory mount table keyed by validated mount path that also keeps the order of lines for
 * writing back out. _sequence holds comment strings and live records in order, and each record's
 * Sequence is its index in that list. A record that is removed, or replaced while KeepSuperseeded
 * is true, leaves its slot behind as a line beginning with "# " followed by its encoding. Lines
 * therefore reproduces the table with retired entries commented out. All access is serialised by
 * locking _table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DORLERIA.Collections.Data;
using Common;

namespace DORLERIA.Collections
{
    public class MountTable
    {
        private readonly Dictionary<string, MountTableRecord> _table;
        /// <summary>
        /// Slots hold either a string line or a MountTableRecord, and a slot's index never changes
        /// once it is added.
        /// </summary>
        private readonly List<Object> _sequence;

        public int Count => _table.Count;
        public IEnumerable<MountTableRecord> Records => GetRecords();
        internal IEnumerable<string> Lines => GetLines();

        /// <summary>
        /// With the default of false, a record for an existing path takes over the old record's
        /// slot. When the property is overridden to return true, the old slot is commented out and
        /// the new record is appended.
        /// </summary>
        protected virtual bool KeepSuperseeded => false;

        public MountTable() : base()
        {
            _table = new Dictionary<string, MountTableRecord>();
            _sequence = new List<Object>();
        }

        public MountTable(IEnumerable<MountTableRecord> records) : this()
        {
            foreach (var record in records)
                Insert(record);
        }

        public void Insert(MountTableRecord record)
        {
            // The record is cloned so that later changes by the caller do not affect the table.
            // The key is the normalised path, while the clone keeps its own MountPath text.
            record = record.Clone();
            string mountpath = ValidateMountPath(record.MountPath);
            DORLERIA.Validation.CollectionUriValidator.ValidateCollectionURI(record.CollectionURI, false);
            lock (_table)
            {
                bool addrecord = true;
                // Inserting /a, then /b, then /a again gives a sequence of [a2, b] by default.
                // With KeepSuperseeded it gives ["# a1", b, a2].
                if (_table.TryGetValue(mountpath, out MountTableRecord superseeded))
                {
                    addrecord = KeepSuperseeded;
                }

                if (addrecord)
                {
                    if (superseeded != null)
                        _sequence[superseeded.Sequence] = $"# {EncodeRecord(superseeded)}";

                    record.Sequence = _sequence.Count;
                    _sequence.Add(record);
                }
                else
                {
                    record.Sequence = superseeded.Sequence;
                    _sequence[record.Sequence] = record;
                }

                _table[mountpath] = record;
            }
        }

        public bool Remove(String mountpath)
        {
            bool removed = false;
            mountpath = ValidateMountPath(mountpath);
            lock (_table)
            {
                if (_table.TryGetValue(mountpath, out MountTableRecord record))
                {
                    _table.Remove(mountpath);
                    // The slot is kept as a comment rather than deleted, so the Sequence indexes
                    // of later records stay valid.
                    _sequence[record.Sequence] = $"# {EncodeRecord(record)}";
                    removed = true;
                }
                else
                    Log.Warning($"W4533-09: attempt to remove non-existing mount {mountpath.Quote()}.");
            }

            return removed;
        }

        public void LoadComment(string line)
        {
            lock( _table )
                _sequence.Add(line);
        }

        public void LoadRecord(MountTableRecord record)
        {
            Insert(record);
        }

        private string EncodeRecord(MountTableRecord record)
        {
            return MountTableSerializer.EncodeRecord(record);
        }

        public static string ValidateMountPath(string argument)
        {
            string[] segs = PathBuilder.Parse(argument).ToArray();
            // An empty path throws. Each segment must then pass file-name validation.
            if (segs.Length == 0)
                throw new ArgumentException("E4533-07: non-empty mount-path required.");

            if (!segs.All(Common.NameValidation.ValidateFileName))
                throw new ArgumentException($"E4533-08: mount-path {argument.Quote()} contains invalid characters.");

            string result = segs.ToRootedPath();

            // A mismatch only logs a warning with a stack trace, and the normalised result is
            // still returned.
            if (result != argument)
                Log.CreateWarning().WithHeader($"W4534-03: @ValidateMountPath: argument/result mismatch:")
                     .WithFormattedData((argument, result))
                     .WithStackTrace()
                     .Submit();

            return result;
        }

        private IEnumerable<MountTableRecord> GetRecords()
        {
            lock (_table)
                return _table.Values.ToList();
        }

        private IEnumerable<string> GetLines()
        {
            var lines = new List<string>();
            lock (_table)
            {
                // String slots are copied exactly, while records are encoded from their current
                // values.
                foreach (var rec in _sequence)
                    if (rec is string line)
                        lines.Add(line);
                    else if (rec is MountTableRecord mtr)
                        lines.Add(MountTableSerializer.EncodeRecord(mtr));
            }

            return lines;
        }
    }
}
