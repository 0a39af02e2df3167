/*
 * The file is named after the label inside the given directory. OpenStream opens it and keeps the
 * stream, so that CloseStream can dispose it. LoadProtected parses the file's BER sequence into a
 * list sorted by key ID, and SaveProtected writes that list back as one sequence.
 */
using System.Collections.Generic;
using System.IO;
using Common;
using Security.Catalogs.Implementation.Compact;
using Security.Interfaces.Catalogs;
using Security.Serialization;
using global::Serialization.BER;

namespace Security.Catalogs
{
    /// <summary>
    /// Catalog kept in one file per label in a local directory: a BER sequence of the catalog
    /// records, read whole on first use and written whole on commit.
    /// </summary>
    internal class LocalFileCatalog : CompactCatalog0Z
    {
        private readonly string _path;
        private Stream _stream;

        public LocalFileCatalog(string directory, string label, object context)
        {
            // With directory "d" and label "x" the file is d/x.catalog.
            _path = Path.Combine(directory, label + ".catalog");
        }

        public override string ToString()
        {
            return GetType().Name + "(" + _path + ")";
        }

        protected override Stream OpenStream(bool write)
        {
            // FileMode.Create truncates an existing file, so each save replaces the whole file.
            // FileShare.None keeps other openers out while it is written.
            if (write)
                return _stream = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.None);
            // When no file exists yet the result is null, and LoadProtected treats null as an
            // empty catalog.
            return _stream = File.Exists(_path) ? new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read) : null;
        }

        protected override void CloseStream()
        {
            _stream?.Dispose();
            _stream = null;
        }

        protected override void LoadProtected(Stream stream)
        {
            // The byte comparer orders the records by key ID bytes, which is also the order
            // SaveProtected writes them in.
            var records = new SortedList<byte[], CatalogKeyRecord>(new ByteArrayComparer());
            if (stream != null && stream.Length != 0)
            {
                var reader = new BERReader(stream);
                var serializer = new CatalogRecordSerializer();
                reader.ReadStartSequence();
                // Each record is a sequence; the serializer reads it up to its end tag.
                while (!reader.Read().IsEndTag)
                {
                    var record = serializer.Deserialize(reader);
                    // Assigning through the indexer lets a later record with the same key ID
                    // replace an earlier one instead of throwing.
                    records[record.KeyID] = record;
                }
            }
            // The list is swapped in only after parsing finishes, so a read that throws leaves
            // _records as it was.
            _records = records;
        }

        protected override void SaveProtected(Stream stream)
        {
            var writer = new BERWriter();
            var serializer = new CatalogRecordSerializer();
            writer.WriteStartSequence();
            foreach (var record in _records.Values)
            {
                serializer.Serialize(record, writer);
            }
            // This closes the outer sequence opened by WriteStartSequence.
            writer.WriteEndElement();
            var data = writer.Data;
            // The whole encoding is built in memory first and then written in one call.
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }
    }
}
