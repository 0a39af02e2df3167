/*
 * Builds and caches the array of column mappings used to fill records from a reader, one array per
 * record type and result column layout. The array is indexed by column ordinal and has one slot
 * per reader field. Slots before startindex, and columns with no matching member, stay null.
 */
using Common.Data.Mappings;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Common.Data
{
    public class SqlRecordMappingFactory
    {
        public static Mapping[] GetRecordMapping(IDataReader reader, Type recordtype, int startindex = 1)
        {
            // The key includes the record type, so two record types read from the same column
            // set get separate cached mappings.
            string fsk = recordtype.AssemblyQualifiedName + "|" + GetFieldSetKey(reader, startindex);
            Mapping[] ma;
            // The lock also covers building, so concurrent first callers wait rather than build
            // twice.
            lock (_cache)
            {
                if (!_cache.TryGetValue(fsk, out ma))
                {
                    ma = CreateMapping(reader, recordtype, startindex);
                    _cache[fsk] = ma;
                }
            }
            return ma;
        }

        private static Mapping[] CreateMapping(IDataReader reader, Type recordtype, int startindex = 1)
        {
            Mapping[] output = new Mapping[reader.FieldCount];
            // Columns before startindex are skipped; with the default of 1, column 0 is never
            // mapped.
            for (int i = startindex; i < reader.FieldCount; ++i)
            {
                string name = reader.GetName(i);
                Type tdb = reader.GetFieldType(i);
                FieldOrPropertyMember m;
                m = recordtype.TryGetDataMember(name);
                if (m != null)
                {
                    output[i] = SqlColumnMappingFactory.BuildColumnMapping(tdb, m, i);
                }
                else
                {
                    // Logged only when the mapping is first built, since later calls reuse the
                    // cached array.
                    Log.CreateWarning().WithHeader("W4456-05: record [" + recordtype.Name + "] field " + name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not mapped; ignored.").Submit();
                }
            }
            return output;
        }

        private static string GetFieldSetKey(IDataReader reader, int startindex)
        {
            int fn = reader.FieldCount;
            StringBuilder sb = new();
            // Example: startindex 1 with three fields, where Id int and Name string follow column
            // 0, gives "1/3|(Id:System.Int32)(Name:System.String)".
            sb.Append(startindex).Append('/').Append(fn).Append('|');
            for (int i = startindex; i < fn; ++i)
            {
                sb.AppendFormat("({0}:{1})", reader.GetName(i), reader.GetFieldType(i));
            }
            return sb.ToString();
        }

        private static readonly Dictionary<string, Mapping[]> _cache = new();
    }
}
