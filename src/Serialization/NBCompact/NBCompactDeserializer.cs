/*
 * Rebuilds records from a stream of tagged entries, each starting with a variable-length integer
 * tag. Tag 1 carries a block of 32-byte digests and tag 2 a block of strings. Any other tag is
 * looked up in the type map to create a record whose public fields follow. Load consumes the whole
 * stream and returns the records, while Read returns one record at a time and null at the end.
 * Both append table contents to shared lists, so TranslateDigest and TranslateString resolve only
 * indices from tables already read.
 */
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Serialization.NBCompact
{
    public class NBCompactDeserializer
    {
        private readonly List<byte[]> _dmap;
        private readonly List<string> _smap;
        private readonly List<object> _records;
        private readonly IReadOnlyDictionary<long, Type> _typemap;
        private Stream _input;
        /// <summary>
        /// Read and Load compare Position with Length, so the input stream must support both.
        /// </summary>
        private Stream Input { get => _input; }

        public NBCompactDeserializer(IReadOnlyDictionary<long, Type> typemap, Stream input)
        {
            _dmap = new List<byte[]>();
            _smap = new List<string>();
            _typemap = typemap;
            _records = new List<object>();
            _input = input;
        }

        public object Read()
        {
            if (Input.Position < Input.Length)
                return LoadCurrent();
            return null;
        }
        
        public IEnumerable<object> Load()
        {
            while (Input.Position < Input.Length)
            {
                long tag = NBStreamExtensions.ReadVarInteger(Input);
                // Tags 1 and 2 are tested before the type map, so a map entry with either tag is
                // never used.
                if (tag == NBCompactDigestTable.TagValue)
                {
                    LoadDigestTable();
                }
                else if (tag == NBCompactStringTable.TagValue)
                {
                    LoadStringTable();
                }
                else if (_typemap.TryGetValue(tag, out Type type))
                {
                    _records.Add(LoadRecord(type));
                }
                else throw new ArgumentException($"Error E2049-03: unexpected syntax-identifier 0x{tag.ToString("X")}, content malformed.");
            }
            // _records is never cleared, so a second Load returns the earlier records as well;
            // Read does not add to it.
            return _records;
        }

        /// <summary>
        /// Translate the given index from the deserialization-sequence to the buffers in the records.
        /// </summary>
        public byte[] TranslateDigest(int index)
        {
            return _dmap[index];
        }
        
        /// <summary>
        /// Translate the given index from the deserialization-sequence to a string in the buffers.
        /// </summary>
        public string TranslateString(int index)
        {
            return _smap[index];
        }

        private object LoadCurrent()
        {
            long tag;
            // Table entries ahead of the next record are loaded and skipped, so Read returns a
            // record rather than a table.
            while (true)
            {
                tag = NBStreamExtensions.ReadVarInteger(Input);
                if (tag == NBCompactDigestTable.TagValue)
                {
                    LoadDigestTable();
                    continue;
                }
                else if (tag == NBCompactStringTable.TagValue)
                {
                    LoadStringTable();
                    continue;
                }
                break;
            }
            if (_typemap.TryGetValue(tag, out Type type))
            {
                return LoadRecord(type);
            }
            else throw new ArgumentException($"E2049-04: NB: unexpected syntax-identifier 0x{tag.ToString("X")}, content malformed.");
        }

        private object LoadRecord(Type type)
        {
            object r = Activator.CreateInstance(type);
            // Fields are read in the order reflection lists the public instance fields, which must
            // match the order NBCompactSerializer wrote them in with the same call. The type also
            // needs a parameterless constructor.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                ReadField(r, field);
            }
            return r;
        }

        private void ReadField(object r, FieldInfo field)
        {
            Type tf = field.FieldType;
            object v;
            // int fields are read with the same variable-length integer reader as long and then
            // narrowed by the cast.
            if (tf == typeof(int))
                v = (int)NBStreamExtensions.ReadVarInteger(Input);
            else if (tf == typeof(long))
                v = NBStreamExtensions.ReadVarInteger(Input);
            else if (tf == typeof(byte[]))
                v = NBStreamExtensions.ReadVarBuffer(Input);
            else if (tf == typeof(string))
                v = NBStreamExtensions.ReadString(Input);
            else throw new NotSupportedException($"Error E2049-05: field type {tf.Name.SQLIDQuote()} is not supported.");
            field.SetValue(r, v);
        }

        private void LoadStringTable()
        {
            MemoryStream s = new MemoryStream(NBStreamExtensions.ReadVarBuffer(Input));
            while (s.Position < s.Length)
            {
                _smap.Add(NBStreamExtensions.ReadString(s));
            }
        }

        private void LoadDigestTable()
        {
            MemoryStream s = new MemoryStream(NBStreamExtensions.ReadVarBuffer(Input));
            long end = s.Length;
            // The buffer is cut into 32-byte blocks. A 96-byte table adds three digests, which
            // take the next three indices after those already loaded.
            for (long i = 0; i < end; i += 32)
            {
                _dmap.Add(NBStreamExtensions.ReadBuffer(s, 32));
            }
        }
    }
}
