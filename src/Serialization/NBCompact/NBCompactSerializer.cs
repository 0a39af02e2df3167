using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Serialization.NBCompact
{
    /// <summary>
    /// In order for a structure to be loaded it must have been loaded with the same NBCSerializer context.
    /// Digest/string tables are embedded upon request from the serializer.
    /// 
    /// Buffer references are bytes arrays containing 32 byte buffers, this is to reduce 32 byte header that each buffer would require individually, if each buffer is to be compacted individually.
    /// Translation of references can be done in order to achieve minimal size buffer, constant references to 32 byte blocks can be kept to an index and are transalted into the resulting buffer when read and loaded.
    /// </summary>
    public class NBCompactSerializer
    {
        private readonly Stream _s;
        private readonly MemoryStream _digests;
        private readonly MemoryStream _names;
        private readonly Dictionary<byte[], int> _dmap;
        private readonly Dictionary<string, int> _smap;

        public NBCompactSerializer(Stream s)
        {
            _s = s;
            _digests = new MemoryStream();
            _names = new MemoryStream();
            // Content comparison makes equal digests held in different arrays share one index.
            // Otherwise reference equality would store a duplicate for each array.
            _dmap = new Dictionary<byte[], int>(new ByteArrayComparer());
            _smap = new Dictionary<string, int>();
        }
        
        public void WriteRecord(NBCompactRecord record)
        {
            _s.WriteVarInteger(record.Tag);
            foreach (FieldInfo field in record.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                WriteField(record, field);
            }
        }

        /// <summary>
        /// Returns a stable index per distinct string. Only the first occurrence is appended to the
        /// pending table, so "a","b","a" gives 0,1,0.
        /// </summary>
        public int TranslateString(string value)
        {
            if (!_smap.TryGetValue(value, out int index))
            {
                index = _smap.Count;
                _smap.Add(value, index);
                _names.WriteString(value);
            }
            return index;
        }

        /// <summary>
        /// Translation Table allows for the translation of 32 byte fixed buffers
        /// which can be done in order to achive minimum size when serializing.
        /// </summary>
        public int TranslateDigest(byte[] digest)
        {
            if (digest.Length != 32)
                throw new System.ArgumentException($"[{this}] digest size mismatch.");
            if (!_dmap.TryGetValue(digest, out int index))
            {
                index = _dmap.Count;
                // The array is kept as the dictionary key, so changing it after this call breaks
                // later lookups.
                _dmap.Add(digest, index);
                _digests.Write(digest);
            }
            return index;
        }

        /// <summary>
        /// Writes the accumulated tables. The buffers are not cleared, so calling this twice writes
        /// every entry again, and the reader would give the repeated entries new indexes. The
        /// reader needs the tables before any record that uses their indexes.
        /// </summary>
        public void WriteTables()
        {
            WriteRecord(new NBCompactDigestTable { Data = _digests.ToArray() });
            WriteRecord(new NBCompactStringTable { Data = _names.ToArray() });
        }

        private void WriteField(NBCompactRecord record, FieldInfo field)
        {
            Type t = field.FieldType;
            object v = field.GetValue(record);
            if (v == null)
            {
                throw new System.ArgumentException($"E2048-14: NB compact serializer does not support null-values, field {field.Name.SQLIDQuote()} in {field.DeclaringType.Name.SQLIDQuote()}.");
            }
            if(t == typeof(int))
                _s.WriteVarInteger((int)v);
            else if (t == typeof(long))
                _s.WriteVarInteger((long)v);
            else if (t == typeof(string))
                _s.WriteString((string)v);
            else if (t == typeof(byte[]))
                _s.WriteVarBuffer((byte[])v);
            else throw new System.NotSupportedException($"E2292-12: NB compact serializer does not support [{t.Name}].");
        }
    }
}
